/*
 * Spline construction mode; FitPoints is 0, so it is the default.
 */
namespace AlbeDor.MathLib
{
    /// <summary>
    /// 样条曲线的生成模式，FitPoints：根据点集过滤振幅较小的点生成曲线，ControlPoints：整个点集作为控制点生成曲线
    /// </summary>
    public enum SplineType
    {
        FitPoints,
        ControlPoints
    }
}
