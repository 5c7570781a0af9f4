namespace AlbeDor.MathLib.Hatch
{
    ///-----------------------------------------------------------------------------------------
    ///
    /// RegionCubicSplineCurve Class
    ///
    ///-----------------------------------------------------------------------------------------
    /// <summary>
    /// 区域立体曲线类
    /// </summary>
    abstract class RegionCubicSplineCurve : RegionSplineEnt
    {
    }
}
