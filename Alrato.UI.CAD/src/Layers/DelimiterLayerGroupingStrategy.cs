/*
 * Turns a layer name into a group path and a leaf label by splitting on delimiter characters.
 * Every segment except the last is a group level, with at most MaxDepth levels kept, and the leaf
 * is either the full name or the last segment. Names with fewer than two non-empty segments get no
 * group path.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alrato.UI.CAD.Layers
{
    /// <summary>
    /// 默认分隔符图层分组策略。
    /// </summary>
    /// <remarks>
    /// 按照指定分隔符（默认使用连字符 <c>-</c> 和下划线 <c>_</c>）拆分图层名称，
    /// 取除去最后一级叶子名称的所有段作为虚拟分组路径。通过限制最大深度保持横向对齐整洁。
    /// </remarks>
    public sealed class DelimiterLayerGroupingStrategy : ILayerGroupingStrategy
    {
        /// <summary>
        /// 获取默认实例（分隔符 <c>-</c> 与 <c>_</c>，最大深度 2，叶子保留完整名称）。
        /// </summary>
        public static DelimiterLayerGroupingStrategy Default { get; } =
            new DelimiterLayerGroupingStrategy(new[] { '-', '_' }, 2, true);

        /// <summary>
        /// 获取分隔符数组。
        /// </summary>
        public char[] Delimiters { get; }

        /// <summary>
        /// 获取虚拟分组最大深度。
        /// </summary>
        public int MaxDepth { get; }

        /// <summary>
        /// 获取叶子节点是否保留完整名称。
        /// </summary>
        public bool PreserveFullNameOnLeaf { get; }

        /// <summary>
        /// 构造分隔符分组策略。
        /// </summary>
        /// <param name="delimiters">分隔符数组，默认 <c>-</c> 与 <c>_</c>。</param>
        /// <param name="maxDepth">分组最大深度，默认 2。</param>
        /// <param name="preserveFullNameOnLeaf">叶子是否保留完整名称，默认 true。</param>
        public DelimiterLayerGroupingStrategy(
            char[] delimiters = null,
            int maxDepth = 2,
            bool preserveFullNameOnLeaf = true)
        {
            // Null or empty input falls back to '-' and '_'. Other input is copied, so later
            // changes to the caller's array do not affect grouping.
            Delimiters = (delimiters == null || delimiters.Length == 0)
                ? new[] { '-', '_' }
                : delimiters.ToArray();
            
            // Depths below 1, such as 0 or -3, become 1.
            MaxDepth = Math.Max(1, maxDepth);
            PreserveFullNameOnLeaf = preserveFullNameOnLeaf;
        }

        /// <summary>
        /// 按分隔符和最大深度提取分组路径。
        /// </summary>
        /// <param name="layer">图层项。</param>
        /// <returns>虚拟分组路径；无效时返回空序列。</returns>
        public IReadOnlyList<string> GetGroupPath(CadLayerItem layer)
        {
            if (layer == null || string.IsNullOrWhiteSpace(layer.Name))
            {
                return Array.Empty<string>();
            }

            // Empty entries are dropped, so doubled or edge delimiters add no levels: 'A--B' gives
            // [A, B], and '-A' gives only [A] and therefore no group.
            var parts = layer.Name.Split(Delimiters, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length <= 1)
            {
                return Array.Empty<string>();
            }

            // 叶子名取最后一个片段，前面的片段视为分组级数；受 MaxDepth 限制
            var groupLevels = Math.Min(MaxDepth, parts.Length - 1);
            // For example, 'E-WALL_EXT-NEW' splits into four parts, groupLevels = min(2, 3) = 2,
            // and the path is [E, WALL]; middle segments past MaxDepth are not part of the path.
            var path = new string[groupLevels];
            for (int i = 0; i < groupLevels; i++)
            {
                path[i] = parts[i];
            }
            return path;
        }

        /// <summary>
        /// 按 <see cref="PreserveFullNameOnLeaf"/> 解析叶子名称。
        /// </summary>
        /// <param name="layer">图层项。</param>
        /// <returns>叶子展示名称。</returns>
        public string GetLeafName(CadLayerItem layer)
        {
            if (layer == null)
            {
                return string.Empty;
            }

            if (PreserveFullNameOnLeaf)
            {
                return layer.Name;
            }

            var parts = layer.Name.Split(Delimiters, StringSplitOptions.RemoveEmptyEntries);
            // With full names off, the example above gives 'NEW'. A name made only of delimiters
            // leaves no parts and is returned unchanged.
            return parts.Length > 0 ? parts[parts.Length - 1] : layer.Name;
        }
    }
}
