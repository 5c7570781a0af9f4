/*
 * Outcomes of a position key press; None is zero, the default.
 */
namespace SoldaTor.OperateWizard.KeyboardNavigation;

public enum PositionKeyActionKind
{
    None,
    EnterGroup,
    ExecuteCommand,
    Invalid,
    Expired
}
