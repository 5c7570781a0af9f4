/*
 * Spacing levels between command cards; ExtraCompact sits below Compact at -1.
 */
namespace SoldaTor.OperateWizard.Models;

/// <summary>
/// 控制命令卡片之间的留白级别。
/// 设置项显示名称由界面层维护，存储值必须保持稳定。
/// </summary>
public enum CommandSpacingDensity
{
    ExtraCompact = -1,
    Compact = 0,
    Standard = 1,
    Relaxed = 2,
    ExtraRelaxed = 3
}
