using AlbeDor.MathLib;
using System;

namespace AlbeDor.Core
{
    /// <summary>
    /// 重设参与比例缩放和旋转的点坐标的方式
    /// </summary>
    public enum PointRefType
    {
        /// <summary>
        /// 起点
        /// </summary>
        Start,
        /// <summary>
        /// 终点
        /// </summary>
        End,
        /// <summary>
        /// 中心点
        /// </summary>
        Center,
        /// <summary>
        /// 指定点
        /// </summary>
        Middle,
        /// <summary>
        /// 指定索引
        /// </summary>
        Index
    }
}
