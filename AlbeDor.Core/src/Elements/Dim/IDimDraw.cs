using System.Collections.Generic;

/// <summary>
/// 标注绘图接口
/// </summary>
namespace AlbeDor.Core.Elements.Dim
{
    /// <summary>
    /// Elements that build their drawing from generated shapes.
    /// </summary>
    public interface IDimDraw
    {
        /// <summary>
        /// 得到绘图实体
        /// </summary>
        /// <returns></returns>
        List<LcElement> GetShapes();
    }
}
