using AlbeDor.Core;
using System.Collections.Generic;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// 所有菜单 包含的配置项目
    /// </summary>
    public class MenuRuntime
    {
        /// <summary>
        /// Get-only and starts empty, so it is filled in place and never null.
        /// </summary>
        public List<MenuItemRuntime> Items { get; } = [];
    }
    /// <summary>
    /// One menu entry. Every property is optional and may be null.
    /// </summary>
    public class MenuItemRuntime
    {
        /// <summary>
        /// 命令名
        /// </summary>
        public string? Name { get; set; }
        /// <summary>
        /// 命令显示名
        /// </summary>
        public string? DisplayName { get; set; }
        /// <summary>
        /// 组件实例
        /// </summary>
        public IComponentInstance? Instance { get; set; }
    }
}
