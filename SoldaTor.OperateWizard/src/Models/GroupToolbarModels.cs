/*
 * Immutable snapshots that describe one group's toolbar. Create copies each button of a GroupModel
 * into an item descriptor. It then bundles those items with the category ID, group ID, title,
 * toolbar options and theme flag.
 */
using SoldaTor.OperateWizard.Configuration;

namespace SoldaTor.OperateWizard.Models;

public sealed class GroupToolbarItemDescriptor
{
    public GroupToolbarItemDescriptor(
        string commandId,
        string displayName,
        string toolTipText,
        string imageSource,
        bool isSeparator,
        int originalOrder)
    {
        CommandId = commandId;
        DisplayName = displayName;
        ToolTipText = toolTipText;
        ImageSource = imageSource;
        IsSeparator = isSeparator;
        OriginalOrder = originalOrder;
    }

    public string CommandId { get; }
    public string DisplayName { get; }
    public string ToolTipText { get; }
    public string ImageSource { get; }
    public bool IsSeparator { get; }
    public int OriginalOrder { get; }
}

public sealed class GroupToolbarDescriptor
{
    public GroupToolbarDescriptor(
        string categoryId,
        string groupId,
        string title,
        IReadOnlyList<GroupToolbarItemDescriptor> items,
        OperateWizardGroupToolbarOptions options,
        bool isDarkTheme)
    {
        CategoryId = categoryId;
        GroupId = groupId;
        Title = title;
        Items = items;
        Options = options;
        IsDarkTheme = isDarkTheme;
        // The signature encodes only the item sequence: a dash for each separator, otherwise
        // CommandId:ImageSource, joined by bars. For example, command A with image a.png, a
        // separator, then B with b.png gives "A:a.png|-|B:b.png". Display names, tooltips, title,
        // options and theme do not affect it.
        Signature = string.Join("|", items.Select(static item => item.IsSeparator
            ? "-"
            : item.CommandId + ":" + item.ImageSource));
    }

    public string CategoryId { get; }
    public string GroupId { get; }
    public string Title { get; }
    public IReadOnlyList<GroupToolbarItemDescriptor> Items { get; }
    public OperateWizardGroupToolbarOptions Options { get; }
    public bool IsDarkTheme { get; }
    public string Signature { get; }

    public static GroupToolbarDescriptor Create(
        string categoryId,
        GroupModel group,
        OperateWizardGroupToolbarOptions options,
        bool isDarkTheme)
    {
        // Groups whose GroupId is null, empty or whitespace are rejected, so every descriptor
        // carries a non-blank group ID.
        if (string.IsNullOrWhiteSpace(group.GroupId))
            throw new ArgumentException("分组缺少稳定 ID。", nameof(group));

        // ToList copies the items into a new list, so later additions or removals in group.Buttons
        // do not change this descriptor.
        IReadOnlyList<GroupToolbarItemDescriptor> items = group.Buttons.Select(static button => new GroupToolbarItemDescriptor(
            button.CommandId,
            button.CmdChsName,
            button.ToolTipText,
            button.ImageSource,
            button.IsSeparator,
            button.OriginalOrder)).ToList();

        return new GroupToolbarDescriptor(categoryId, group.GroupId, group.Header, items, options, isDarkTheme);
    }
}
