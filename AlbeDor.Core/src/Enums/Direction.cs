using AlbeDor.MathLib;

namespace AlbeDor.Core.Enums
{
    /// <summary>
    /// 标注的文字方向
    /// </summary>
    public enum Direction
    {
        /// <summary>
        /// 从左往右
        /// </summary>
        LtoR =1,

        /// <summary>
        /// 从右往左
        /// </summary>
        RtoL,

        /// <summary>
        /// 从上往下
        /// </summary>
        TtoB,

        /// <summary>
        /// 从下往上
        /// </summary>
        BtoT,

        /// <summary>
        /// 按样式
        /// </summary>
        ByStyle
  
    }
    /// <summary>
    /// 胶东形式
    /// </summary>
    public enum DimTextMoveType
    {
        /// <summary>
        /// 文字水平方向与标注线一致
        /// </summary>
        ByLine,

        /// <summary>
        /// 指引线
        /// </summary>
        LeadLine,

        /// <summary>
        /// 无
        /// </summary>
        None,

        /// <summary>
        /// 按标注样式
        /// </summary>
        ByStyle
    }

    /// <summary>
    /// 文字中心属性
    /// </summary>
    public enum DimHorizontal
    {
        /// <summary>
        /// 文字放在标注线中心（第一尺寸线与第二尺寸线中）
        /// </summary>
        Center,

        /// <summary>
        /// 文字方在第一条尺寸线附近
        /// </summary>
        InFirstLine,

        /// <summary>
        /// 文字放在第二条尺寸线附近
        /// </summary>
        InSecondLine,

        /// <summary>
        /// 文字与第一条尺寸线的距离大于文字箭头和自身高度之和
        /// </summary>
        OverFirstLine,

        /// <summary>
        /// 文字与第二条尺寸线的距离大于文字箭头和自身高度之和
        /// </summary>
        OverSecondLine,


        /// <summary>
        /// 按样式
        /// </summary>
        ByStyle

    }

    /// <summary>
    /// 文字竖直属性
    /// </summary>
    public enum DimVertical
    {
        /// <summary>
        /// 文字放在尺寸线的两端之间。
        /// </summary>
        Center,

        /// <summary>
        /// 文字放于尺寸线之上，文字顶部至尺寸线的距离等于文字箭头的宽度
        /// </summary>
        Above,

        /// <summary>
        /// 文字放于尺寸线之上，文字顶部至尺寸线的距离计算结果与文字高度成正比
        /// </summary>
        External,

        /// <summary>
        /// 文字放于尺寸线之上，按照JIS（日本工业标准）
        /// </summary>
        JIS,

        /// <summary>
        /// 文字放于尺寸线之下，文字底部至尺寸线的距离按照外置的非标对齐方式
        /// </summary>
        Below,

        /// <summary>
        /// 按样式
        /// </summary>
        ByStyle

    }
    /// <summary>
    /// 中间标记的类型
    /// </summary>
    public enum DimCenterMark
    {
        /// <summary>
        /// 标记
        /// </summary>
        Mark,
        /// <summary>
        /// 线
        /// </summary>
        Line,
        /// <summary>
        /// 无
        /// </summary>
        None,
        /// <summary>
        /// 按样式
        /// </summary>
        ByStyle
    }

    /// <summary>
    /// 设置形状
    /// </summary>
    public enum DimPointIndexType
    {
        /// <summary>
        /// 直线
        /// </summary>
        Line,

        /// <summary>
        /// 圆
        /// </summary>
        Circle,

        /// <summary>
        /// 长方形
        /// </summary>
        Rectang,

        /// <summary>
        /// 椭圆形
        /// </summary>
        Ellipse,
    }
}
