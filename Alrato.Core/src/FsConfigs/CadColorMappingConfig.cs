/*
 * Holds a flag for whether configured mappings apply and a list of color name to CAD index
 * entries, and looks up a name's index.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alrato.Core.FsConfigs
{
    /// <summary>
    /// CAD颜色映射配置 - 统一管理ColorName到CadColorIndex的映射
    /// 存储在FsConfig的CadColorMapping属性中
    /// </summary>
    public sealed class CadColorMappingConfig
    {
        /// <summary>
        /// 是否使用配置文件中的色号映射（false时使用元素本身的CadColorIndex）
        /// </summary>
        public bool UseColorMapping { get; set; }

        /// <summary>
        /// 颜色映射列表
        /// </summary>
        public List<CadColorMappingItem> ColorMappings { get; set; } = new();

        /// <summary>
        /// 根据颜色名称查找对应的CAD色号
        /// </summary>
        /// <param name="colorName">颜色名称</param>
        /// <returns>CAD色号，如果未找到则返回0（ByBlock）</returns>
        public int GetCadColorIndex(string colorName)
        {
            // Null or empty names return 0 without scanning the list.
            if (string.IsNullOrEmpty(colorName))
            {
                return 0;
            }

            // Matching ignores case and the first match wins, e.g. entries "Red"→1 then "RED"→3
            // make "red" resolve to 1.
            var mapping = ColorMappings.FirstOrDefault(m =>
                string.Equals(m.ColorName, colorName, StringComparison.OrdinalIgnoreCase));

            // Unmatched names also give 0; UseColorMapping is not read by this method.
            return mapping?.CadColorIndex ?? 0;
        }
    }
}
