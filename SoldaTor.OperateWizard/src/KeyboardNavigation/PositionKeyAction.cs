using SoldaTor.OperateWizard.Models;

namespace SoldaTor.OperateWizard.KeyboardNavigation;

/// <summary>
/// What one position key did: the group it entered or the command it chose, if any.
/// </summary>
public sealed class PositionKeyAction
{
    private PositionKeyAction(PositionKeyActionKind kind, GroupModel? group, ButtonModel? command)
    {
        Kind = kind;
        Group = group;
        Command = command;
    }

    public static PositionKeyAction None { get; } = new(PositionKeyActionKind.None, null, null);

    public static PositionKeyAction Invalid { get; } = new(PositionKeyActionKind.Invalid, null, null);

    public static PositionKeyAction Expired { get; } = new(PositionKeyActionKind.Expired, null, null);

    public PositionKeyActionKind Kind { get; }

    public GroupModel? Group { get; }

    public ButtonModel? Command { get; }

    public static PositionKeyAction EnterGroup(GroupModel group) => new(PositionKeyActionKind.EnterGroup, group, null);

    public static PositionKeyAction ExecuteCommand(ButtonModel command, GroupModel? group = null) =>
        new(PositionKeyActionKind.ExecuteCommand, group, command);
}
