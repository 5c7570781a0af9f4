/*
 * Observable view-model for one collapsible command group, holding its header, original position,
 * buttons and four UI flags. Changing a flag also raises change notifications for the derived
 * properties that read it: effective expansion and the pin and toolbar menu labels.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.Reflection;

namespace SoldaTor.OperateWizard.Models;

[Obfuscation(Feature = "renaming", Exclude = true)]
public partial class GroupModel : ObservableObject
{
    /// <summary>
    /// Changing either expansion flag also notifies IsEffectivelyExpanded, so bindings to that
    /// computed property refresh although it has no backing field.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEffectivelyExpanded))]
    private bool _isExpanded;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEffectivelyExpanded))]
    private bool _isTemporarilyExpanded;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PinMenuText))]
    private bool _isPinned;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ToolbarMenuText))]
    private bool _isToolbarVisible;

    public GroupModel(string header, int originalOrder)
    {
        Header = header;
        OriginalOrder = originalOrder;
    }

    public string Header { get; }
    public int OriginalOrder { get; }
    public string? GroupId { get; internal set; }
    /// <summary>
    /// Separators are not counted, so three buttons plus one separator give 3.
    /// </summary>
    public int CommandCount => Buttons.Count(b => !b.IsSeparator);
    public bool IsEffectivelyExpanded => IsExpanded || IsTemporarilyExpanded;
    public string PinMenuText => IsPinned ? "取消固定此分组" : "固定此分组";
    public string ToolbarMenuText => IsToolbarVisible ? "隐藏此分组工具条" : "以工具条显示此分组";
    public ObservableCollection<ButtonModel> Buttons { get; } = new();
}
