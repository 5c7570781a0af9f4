/*
 * Projection modes, projection types and view types; most members carry a DescriptionAttribute
 * from System.ComponentModel.
 */
using System.ComponentModel;

namespace AlbeDor.Core
{
    /// <summary>
    /// 投影方式
    /// </summary>
    public enum ProjectionMode
    {
        [Description("盒子投影")]
        Box = 0,
        [Description("轮廓投影")]
        Contour = 1,
        [Description("详细投影")]
        Detail = 2,
    }

    /// <summary>
    /// 投影类型
    /// </summary>
    public enum ProjectionType
    {
        [Description("截面")]
        CrossSection = 0,
        [Description("看线")]
        ReadLine = 1,
        [Description("填充")]
        Hatch = 2,
        [Description("顶部看线")]
        TopReadLine = 3,
        /// <summary>
        /// Plane and ElementInner carry no Description, so a lookup of that attribute finds none
        /// for them.
        /// </summary>
        Plane = 4,
        ElementInner = 5,
    }

    /// <summary>
    /// 视图类型
    /// </summary>
    public enum ViewType
    {
        [Description("平面图")]
        PlaneGraph = 0,
        [Description("剖面图")]
        ProfileGraph = 1,
        [Description("立面图")]
        VerticalGraph = 2,
    }
}
