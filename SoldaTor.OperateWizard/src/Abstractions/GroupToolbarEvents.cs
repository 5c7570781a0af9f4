/*
 * Event payloads that a group toolbar host raises. A command request or a visibility change names
 * the category and group it came from, while a warning carries only a message. Each value is set
 * once in the constructor and is read-only after that.
 */
using System;

namespace SoldaTor.OperateWizard.Abstractions;

public sealed class GroupToolbarCommandRequestedEventArgs : EventArgs
{
    /// <summary>
    /// No argument is checked, so null or empty identifiers pass through unchanged.
    /// </summary>
    public GroupToolbarCommandRequestedEventArgs(
        string categoryId,
        string groupId,
        string commandId)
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
    public GroupToolbarVisibilityChangedEventArgs(
        string categoryId,
        string groupId,
        bool isVisible)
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
