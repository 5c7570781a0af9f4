using AlbeDor.MathLib;
using System.Collections.Generic;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// 柱子剖面界面接口
    /// </summary>
    public interface IColumnSectionEditorFrom:IWindow
    {
        /// <summary>
        /// 截面类型
        /// </summary>
        int SectionType { get; set; }
        /// <summary>
        /// 外轮廓
        /// </summary>
        List<Curve2d> OuterLoop { get; set;}
        /// <summary>
        /// 内轮廓
        /// </summary>
        List<Curve2d> InnerLoop { get; set; }
        /// <summary>
        /// 是否填充
        /// </summary>
        bool IsFill { get; set; }
        /// <summary>
        /// 填充是否是细实体
        /// </summary>
        bool IsThin { get; set; }
        /// <summary>
        /// 插入模式
        /// </summary>
        int InsertMode { get; set; }
        /// <summary>
        /// 插入中段长度
        /// </summary>
        double IntermediateLength { get; set; }
        /// <summary>
        /// 插入内部长向偏移距离
        /// </summary>
        double LongitudinalDeviation { get; set; }
        /// <summary>
        /// 插入内部宽向
        /// </summary>
        double Breadth { get; set; }
        /// <summary>
        /// 插入横向偏移距离
        /// </summary>
        double LateralDeviation { get; set; }
    }
}
