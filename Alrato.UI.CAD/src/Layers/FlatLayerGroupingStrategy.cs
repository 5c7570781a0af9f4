using System;
using System.Collections.Generic;

namespace Alrato.UI.CAD.Layers
{
    /// <summary>
    /// 平铺图层分组策略。
    /// </summary>
    /// <remarks>
    /// 匹配结构所有图层平铺在同一级中，不创建任何虚拟挂载节点。
    /// </remarks>
    public sealed class FlatLayerGroupingStrategy : ILayerGroupingStrategy
    {
        /// <summary>
        /// 获取单例实例。
        /// </summary>
        public static FlatLayerGroupingStrategy Instance { get; } = new FlatLayerGroupingStrategy();

        /// <summary>
        /// 平铺模式下返回空路径，所有图层作为同级叶子处理。
        /// </summary>
        /// <param name="layer">图层项。</param>
        /// <returns>空路径序列。</returns>
        public IReadOnlyList<string> GetGroupPath(CadLayerItem layer) => Array.Empty<string>();

        /// <summary>
        /// 叶子名称始终返回图层原始名称。
        /// </summary>
        /// <param name="layer">图层项。</param>
        /// <returns>图层原始名称。</returns>
        public string GetLeafName(CadLayerItem layer) => layer?.Name ?? string.Empty;
    }
}
