namespace Alrato.CAD.Kit.Layouts.Viewports.Models;
/// <summary>波次视口创建参数。</summary>
public sealed record ViewportCreateOptions
{
  /// <summary>排版空间尺寸默认绝对偏差。</summary>
  public const double DefaultPaperTolerance = 0.001;

  /// <summary>模型空间的每单位毫米数。</summary>
  public double ModelMillimetersPerUnit { get; init; } = 1;

  /// <summary>排版空间的每单位毫米数。</summary>
  public double PaperMillimetersPerUnit { get; init; } = 1;

  /// <summary>比例倍率分子。</summary>
  public double ScaleNumerator { get; init; } = 1;

  /// <summary>比例倍率分母。</summary>
  public double ScaleDenominator { get; init; } = 50;

  /// <summary>波次走向，单位为弧度。</summary>
  public double DirectionAngle { get; init; }

  /// <summary>第一幅的模型空间左下角。</summary>
  public ViewportPoint LowerLeft { get; init; }

  /// <summary>图幅间距，单位为模型空间单位。</summary>
  public double Gap { get; init; }

  /// <summary>排版空间尺寸可接受的绝对偏差。</summary>
  public double PaperTolerance { get; init; } = DefaultPaperTolerance;
}
