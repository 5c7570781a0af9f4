/*
 * Holds the linear tolerance for chain matching and a fixed angular tolerance read by the geometry
 * helpers.
 */
namespace Alrato.CAD.Kit.Dimensions.Chain.Models;

/// <summary>标注连接匹配参数。</summary>
public sealed record DimensionChainMergeOptions(double LinearTolerance = DimensionChainMergeOptions.DefaultLinearTolerance)
{
    /// <summary>默认的线性匹配容差。</summary>
    public const double DefaultLinearTolerance = 1e-08;

    /// <summary>平行与同侧判断使用的角度容差。</summary>
    public const double AngularToleranceRadians = 1e-08;

    public void Validate()
    {
        // NaN, either infinity, zero or a negative value throws; the record constructor itself
        // accepts any value.
        if (double.IsNaN(LinearTolerance) || double.IsInfinity(LinearTolerance) || LinearTolerance <= 0.0)
            throw new ArgumentOutOfRangeException(nameof(LinearTolerance), "连接容差必须是有限正数，单位为图纸单位。");
    }
}
