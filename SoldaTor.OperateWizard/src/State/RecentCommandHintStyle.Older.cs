/*
 * BackgroundAndMarker (3) equals Background (1) plus Marker (2); the enum has no Flags attribute.
 */
namespace SoldaTor.OperateWizard.State;

/// <summary>
/// 控制最近使用和最近未使用命令提示的小工具面板呈现方式。
/// 提示范围独立于高亮样式：命令卡片会先被筛选到提示范围内，
/// 再由样式决定是否同时显示背景高亮和热键标记。
/// </summary>
public enum RecentCommandHintStyle
{
    None = 0,

    Background = 1,

    Marker = 2,

    BackgroundAndMarker = 3
}
