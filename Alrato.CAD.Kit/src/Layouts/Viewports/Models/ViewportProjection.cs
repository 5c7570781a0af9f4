/*
 * Maps points between model space and a viewport's paper space in two stages. First it shifts by
 * Target and rotates by Twist into display coordinates. Then it offsets from ViewCenter, scales by
 * CustomScale and places the result at PaperCenter. PaperToModel runs the same stages backward
 * through DisplayToWorld, so it undoes ModelToPaper in X and Y whenever CustomScale is non-zero.
 */
namespace Alrato.CAD.Kit.Layouts.Viewports.Models;
/// <summary>描述同一视口区域的模型坐标与图纸坐标的正逆向关系。</summary>
/// <remarks>旋转角单位为弧度。</remarks>
/// <param name="Target">模型空间目标点。</param>
/// <param name="ViewCenter">视图中心。</param>
/// <param name="PaperCenter">图纸中心。</param>
/// <param name="PaperWidth">图纸宽度。</param>
/// <param name="PaperHeight">图纸高度。</param>
/// <param name="CustomScale">自定义视口比例。</param>
/// <param name="Twist">旋转角，单位为弧度。</param>
public sealed record ViewportProjection(
  ViewportPoint Target,
  ViewportPoint ViewCenter,
  ViewportPoint PaperCenter,
  double PaperWidth,
  double PaperHeight,
  double CustomScale,
  double Twist)
{
  /// <summary>将模型坐标映射到图纸坐标。</summary>
  public ViewportPoint ModelToPaper(ViewportPoint world)
  {
    var display = WorldToDisplay(world);
    // Paper Z is left at 0. For example, with CustomScale 0.02, display X 1000, ViewCenter X 0 and
    // PaperCenter X 100, paper X is 100 + 0.02 × 1000 = 120.
    return new(
      PaperCenter.X + CustomScale * (display.X - ViewCenter.X),
      PaperCenter.Y + CustomScale * (display.Y - ViewCenter.Y));
  }

  /// <summary>将图纸坐标反变换到模型坐标。</summary>
  public ViewportPoint PaperToModel(ViewportPoint paper) => DisplayToWorld(new(
    ViewCenter.X + (paper.X - PaperCenter.X) / CustomScale,
    ViewCenter.Y + (paper.Y - PaperCenter.Y) / CustomScale));

  /// <summary>把模型坐标平移到以目标点为原点，并按视口旋转角旋转。</summary>
  public ViewportPoint WorldToDisplay(ViewportPoint world)
  {
    var x = world.X - Target.X;
    var y = world.Y - Target.Y;
    var c = Math.Cos(Twist);
    var s = Math.Sin(Twist);
    // This is a counterclockwise rotation by Twist; DisplayToWorld applies the transposed matrix
    // to undo it.
    return new(c * x - s * y, s * x + c * y, world.Z - Target.Z);
  }

  /// <summary>把以目标点为原点的视图坐标反向旋转并平移回模型空间。</summary>
  public ViewportPoint DisplayToWorld(ViewportPoint display)
  {
    var c = Math.Cos(Twist);
    var s = Math.Sin(Twist);
    return new(
      Target.X + c * display.X + s * display.Y,
      Target.Y - s * display.X + c * display.Y,
      Target.Z + display.Z);
  }
}
