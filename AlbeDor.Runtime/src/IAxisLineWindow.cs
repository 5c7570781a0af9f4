using System.Collections.Generic;

namespace AlbeDor.Runtime
{ 
    /// <summary>
    /// 轴线编辑
    /// </summary>
    public interface IAxisLineWindow:IWindow
    {
        /// <summary>
        /// 总宽
        /// </summary>
        double TotalWidth { get; set; }
        /// <summary>
        /// Total depth, paired with TotalWidth for the axis grid.
        /// </summary>
        double TotalDepth { get; set; }
        /// <summary>
        /// 方位尺寸列表，方位与尺寸
        /// </summary>
        List<(AxisDirection,double)> AxisLineDatas { get; set; }
    }
}
