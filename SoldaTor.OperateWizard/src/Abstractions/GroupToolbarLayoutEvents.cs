/*
 * Event argument types for group toolbars. The host interface raises them when a command in a
 * group is requested, when a group's visibility changes, or when a warning appears. Each one
 * stores its constructor values as read-only properties and does no validation, so it carries
 * exactly the category, group, command, visibility or message it was given.
 */
using SoldaTor.OperateWizard.State;

namespace SoldaTor.OperateWizard.Abstractions;

public sealed class GroupToolbarCommandRequestedEventArgs : EventArgs
{
    public GroupToolbarCommandRequestedEventArgs(string categoryId, string groupId, string commandId)
    {
        CategoryId = categoryId;
        GroupId = groupId;
        CommandId = commandId;
    }

    public string CategoryId { get; }

    public string GroupId { get; }

    public string CommandId { get; }
}

public sealed class GroupToolbarVisibilityChangedEventArgs : EventArgs
{
    public GroupToolbarVisibilityChangedEventArgs(string categoryId, string groupId, bool isVisible)
    {
        CategoryId = categoryId;
        GroupId = groupId;
        IsVisible = isVisible;
    }

    public string CategoryId { get; }

    public string GroupId { get; }

    public bool IsVisible { get; }
}

public sealed class GroupToolbarWarningEventArgs : EventArgs
{
    public GroupToolbarWarningEventArgs(string message)
    {
        Message = message;
    }

    public string Message { get; }
}
