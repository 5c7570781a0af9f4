/*
 * Plain menu appearance values, where row height defaults to 28, font size to 12, and the rest to
 * false or 0.
 */
namespace Alrato.Core.FsSettings
{
    /// <summary>
    /// 插件菜单外观设置。
    /// </summary>
    public class PluginMenuSettings
    {
        public bool IsDarkTheme { get; set; }
        public int HighlightScheme { get; set; }
        public int RowHeight { get; set; } = 28;
        public int FontSize { get; set; } = 12;
    }
}
