/*
 * Outcome kinds for a position key press; None is the zero default.
 */
namespace SoldaTor.OperateWizard.KeyboardNavigation;

// 这些位置按键是普通卡片序列输入模式的应用层概念。
public enum PositionKeyActionKind
{
    None = 0,
    EnterGroup,
    ExecuteCommand,
    Invalid,
    Expired
}
