namespace Alrato.CAD.Kit.Layouts.Viewports.Models;
/// <summary>不可变二维或三维点。</summary>
/// <param name="X">X 坐标。</param>
/// <param name="Y">Y 坐标。</param>
/// <param name="Z">Z 坐标。</param>
public readonly record struct ViewportPoint(double X, double Y, double Z = 0)
{
  /// <summary>当前坐标所有成员均为有限数值。</summary>
  public bool IsFinite => Finite(X) && Finite(Y) && Finite(Z);

  /// <summary>
  /// Rejects NaN and both infinities.
  /// </summary>
  private static bool Finite(double value) =>
    !double.IsNaN(value) && !double.IsInfinity(value);
}
