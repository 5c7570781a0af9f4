/*
 * Plain holder for menu row height, font size, theme flag and highlight scheme.
 */
using Jot;

namespace Alrato.Core.FsSettings;

public class PluginMenuSettings
{
    public int RowHeight { get; set; } = 28;
    public int FontSize { get; set; } = 12;
    public bool IsDarkTheme { get; set; } = false;
    public int HighlightScheme { get; set; } = 0;
}
