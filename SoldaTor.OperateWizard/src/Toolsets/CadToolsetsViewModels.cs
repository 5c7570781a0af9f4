/*
 * Wraps layout pages, groups and tools in observable view models that read changing state (titles,
 * expansion, visibility, enablement) from the owning CadToolsetsViewModel on each access instead
 * of storing it. Each page builds its groups, and each group its tools, once at construction,
 * passing the page id down so that owner lookups are keyed by page. Commands forward to the owner
 * along with that page id. Refresh on a page cascades through its groups to their tools and raises
 * change notifications so that bindings read the owner again.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SoldaTor.OperateWizard.Toolsets;

public sealed class CadToolsetPageViewModel : ObservableObject
{
    private readonly CadToolsetsViewModel _owner;

    internal CadToolsetPageViewModel(
        CadToolsetsViewModel owner,
        string id,
        ToolboxPage definition,
        ToolboxCommandCatalog commands)
    {
        _owner = owner;
        Id = id;
        Definition = definition;
        Groups = definition.Groups.Select(group => new CadToolsetGroupViewModel(owner, id, group, commands)).ToArray();
    }

    public string Id { get; }

    public ToolboxPage Definition { get; }

    /// <summary>
    /// Title, Icon and Presentation look up the owner's current page by Id on each read rather than
    /// using Definition; RefreshNavigation is what makes bindings read them again.
    /// </summary>
    public string Title => _owner.Page(Id).Title;

    public string Icon => _owner.Page(Id).IconId;

    public ToolboxTabPresentation Presentation => _owner.Present(_owner.Page(Id));

    public IReadOnlyList<CadToolsetGroupViewModel> Groups { get; }

    /// <summary>
    /// Selection is by instance identity, so only this exact object counts as selected.
    /// </summary>
    public bool IsSelected => ReferenceEquals(_owner.SelectedPage, this);

    internal void RefreshNavigation()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Icon));
        OnPropertyChanged(nameof(Presentation));
        OnPropertyChanged(nameof(IsSelected));
    }

    internal void Refresh()
    {
        RefreshNavigation();
        foreach (CadToolsetGroupViewModel group in Groups)
            group.Refresh();
    }
}

public sealed class CadToolsetGroupViewModel : ObservableObject
{
    private readonly CadToolsetsViewModel _owner;
    private readonly string _pageId;

    internal CadToolsetGroupViewModel(
        CadToolsetsViewModel owner,
        string pageId,
        ToolboxGroup definition,
        ToolboxCommandCatalog commands)
    {
        _owner = owner;
        _pageId = pageId;
        Definition = definition;
        // An entry whose CommandId the command catalog cannot find throws, so one unknown id fails
        // construction of the whole page.
        Tools = definition.Entries.Select(entry =>
            new CadToolsetToolViewModel(
                owner,
                pageId,
                entry,
                commands.Find(entry.CommandId) ?? throw new InvalidOperationException($"内置布局引用了未知命令：{entry.CommandId}")))
            .ToArray();
        ToggleCommand = new RelayCommand(() => owner.ToggleGroup(pageId, definition.Id));
        RestoreCommand = new RelayCommand(() => owner.RestoreGroup(pageId, definition));
    }

    public ToolboxGroup Definition { get; }

    public IReadOnlyList<CadToolsetToolViewModel> Tools { get; }

    /// <summary>
    /// Large and small tools are filtered from Tools on every read, and each set keeps the order of
    /// Tools.
    /// </summary>
    public IEnumerable<CadToolsetToolViewModel> LargeTools => Tools.Where(tool => tool.Entry.IsLarge);

    public IEnumerable<CadToolsetToolViewModel> SmallTools => Tools.Where(tool => !tool.Entry.IsLarge);

    public bool IsExpanded => _owner.IsExpanded(_pageId, Definition.Id);

    public string Chevron => IsExpanded ? "ChevronDown" : "ChevronRight";

    public IRelayCommand ToggleCommand { get; }

    public IRelayCommand RestoreCommand { get; }

    internal void Refresh()
    {
        OnPropertyChanged(nameof(IsExpanded));
        OnPropertyChanged(nameof(Chevron));
        foreach (CadToolsetToolViewModel tool in Tools)
            tool.Refresh();
    }
}

public sealed class CadToolsetToolViewModel : ObservableObject
{
    private readonly CadToolsetsViewModel _owner;
    private readonly string _pageId;

    internal CadToolsetToolViewModel(
        CadToolsetsViewModel owner,
        string pageId,
        ToolboxEntry entry,
        ToolboxCommandDefinition command)
    {
        _owner = owner;
        _pageId = pageId;
        Entry = entry;
        Command = command;
        ExecuteCommand = new RelayCommand(() => owner.Execute(command));
        ToggleVisibilityCommand = new RelayCommand(() => owner.ToggleTool(pageId, entry.Id));
    }

    public ToolboxEntry Entry { get; }

    public ToolboxCommandDefinition Command { get; }

    public string Title => Command.Title;

    public string Tooltip => Command.Tooltip;

    /// <summary>
    /// Drops the first nine characters, the length of "cadcraft:", e.g. "cadcraft:Line" gives
    /// "Line".
    /// </summary>
    public string Icon => Command.IconId.Substring("cadcraft:".Length);

    public double ButtonSize => Entry.IsLarge ? 40 : 23;
    /// <summary>
    /// Icons are 84 percent of the button, e.g. 33.6 for a large 40-unit button and 19.32 for a
    /// small 23-unit one.
    /// </summary>
    public double IconSize => ButtonSize * 0.84;

    public bool IsVisible => _owner.IsVisible(_pageId, Entry.Id);

    /// <summary>
    /// A tool is disabled when no document is active and also when its command carries any disabled
    /// reason.
    /// </summary>
    public bool IsEnabled => _owner.HasActiveDocument && Command.DisabledReason is null;

    public IRelayCommand ExecuteCommand { get; }

    public IRelayCommand ToggleVisibilityCommand { get; }

    /// <summary>
    /// Raises notifications for both state-backed properties so that bindings read the owner's
    /// current values again.
    /// </summary>
    internal void Refresh()
    {
        OnPropertyChanged(nameof(IsVisible));
        OnPropertyChanged(nameof(IsEnabled));
    }
}
