/*
 * Holds the navigation panel's state: a category filter or a whole-catalog search decides which
 * tool groups appear in Groups, a details pane shows either one selected tool or the about text,
 * and commands send tool ids to the host through the injected send delegate. Whether a tool can
 * run depends on _hasDocument, which changes only through UpdateHost, and on the tool's own
 * platform check. Display sizes come from three fixed presets and are saved only when a settings
 * store is supplied. Every change to the results runs through Rebuild, which raises
 * BeforeResultsChanged before Groups is replaced and ResultsChanged after the count properties are
 * announced.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Alrato.CAD.Kit.Navigation.Toolbox.Calculation;
using Alrato.CAD.Kit.Navigation.Toolbox.Configuration;
using Alrato.CAD.Kit.Navigation.Toolbox.Interaction;
using Alrato.CAD.Kit.Navigation.Toolbox.Models;
namespace Alrato.CAD.Kit.Navigation.Toolbox.ViewModels;

/// <summary>导航界面的状态和纯浏览动作。</summary>
internal sealed class ToolboxViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Receives a tool Id and returns a dispatch result; Run reads its Message and Sent flag.
    /// </summary>
    private readonly Func<string, ToolboxDispatchResult> _send;
    private readonly string _platform;
    private readonly string _version;
    /// <summary>
    /// Built once in the constructor, one group per catalog category, and filtered by Rebuild, so
    /// the same group objects and their IsExpanded state return when the user switches categories.
    /// </summary>
    private readonly ToolboxGroup[] _normalGroups;
    private readonly ToolboxDisplaySettingsStore? _displaySettings;
    private ToolboxCategory _category;
    /// <summary>
    /// Starts false, so no tool can run until UpdateHost reports an open document.
    /// </summary>
    private bool _hasDocument;
    private bool _fontSettingsOpen;
    private DisplaySize _displaySize;
    private bool _detailsOpen;
    /// <summary>
    /// When true, the details pane shows about text; _selectedTool keeps its value underneath.
    /// </summary>
    private bool _about;
    private ToolboxTool? _selectedTool;
    private string _query = string.Empty;
    private string _status = "可以浏览、搜索和查看说明。";
    private bool _compact = true;

    /// <summary>当前结果分组。</summary>
    public ObservableCollection<ToolboxGroup> Groups { get; } = [];

    /// <summary>界面分类列表。</summary>
    public ReadOnlyCollection<ToolboxCategory> Categories { get; }

    /// <summary>发送工具命令的命令。</summary>
    public ToolboxCommand RunToolCommand { get; }

    /// <summary>显示详情的命令。</summary>
    public ToolboxCommand ShowInfoCommand { get; }

    /// <summary>清空搜索。</summary>
    public ToolboxCommand ClearSearchCommand { get; }

    /// <summary>关闭详情。</summary>
    public ToolboxCommand CloseDetailsCommand { get; }

    /// <summary>展开全部分组。</summary>
    public ToolboxCommand ExpandAllCommand { get; }

    /// <summary>收起全部分组。</summary>
    public ToolboxCommand CollapseAllCommand { get; }

    /// <summary>显示图文大小设置。</summary>
    public ToolboxCommand ToggleFontSettingsCommand { get; }

    /// <summary>恢复默认图文大小。</summary>
    public ToolboxCommand ResetFontSizeCommand { get; }

    /// <summary>显示关于信息。</summary>
    public ToolboxCommand AboutCommand { get; }

    /// <summary>发送当前详情中的工具。</summary>
    public ToolboxCommand RunSelectedCommand { get; }

    /// <summary>目录总数文本。</summary>
    public string TotalLabel => $"{ToolboxCatalog.Tools.Count} 项工具";

    /// <summary>当前结果数量文本。</summary>
    public string ResultLabel => $"{(IsSearching ? "全库搜索 · " : string.Empty)}{Groups.Sum(static group => group.Tools.Count)} 项";

    /// <summary>是否处于全库搜索模式。</summary>
    public bool IsSearching => !string.IsNullOrWhiteSpace(Query);

    /// <summary>当前分类没有任何工具。</summary>
    public bool HasNoResults => Groups.Count == 0;

    /// <summary>详情区域是否可见。</summary>
    public bool DetailsOpen => _detailsOpen;

    /// <summary>详情对象是否为有效工具。</summary>
    public bool CanShowHelp => _detailsOpen && !_about && _selectedTool is not null;

    /// <summary>详情工具是否可以发送到当前宿主。</summary>
    public bool CanRunSelected => CanShowHelp && CanRun(_selectedTool!);

    /// <summary>筛选器当前的导航状态键。</summary>
    public string LocationKey => IsSearching ? "search" : SelectedCategory.Id;

    /// <summary>详情区标题。</summary>
    public string DetailTitle => _about ? "关于通用工具箱" : _selectedTool?.Title ?? string.Empty;

    /// <summary>详情区简介。</summary>
    public string DetailDescription => _about ? $"Alrato.CAD.Kit {_version} · {_platform}" : _selectedTool?.Description ?? string.Empty;

    /// <summary>详情区命令文本。</summary>
    public string DetailCommand => _about ? TotalLabel : _selectedTool?.InteractiveCommandName ?? string.Empty;

    /// <summary>详情区边界和可用性说明。</summary>
    public string DetailNotes => _about
        ? "内置通用工具导航；发送命令不代表业务已完成。具体功能与目标宿主的验收状态见模块说明。"
        : _selectedTool is null
            ? string.Empty
            : string.Join(Environment.NewLine, new[] { _selectedTool.UnavailableReason(_platform), _selectedTool.Notes }.Where(static value => value.Length > 0));

    /// <summary>底部状态文本。</summary>
    public string Status { get => _status; private set { _status = value; Changed(nameof(Status)); } }

    /// <summary>紧凑视图状态。</summary>
    public bool Compact
    {
        get => _compact;
        set
        {
            // Compact also drives both minimum heights, so those are announced here as well.
            if (_compact == value) return;
            _compact = value;
            Changed(nameof(Compact));
            Changed(nameof(ToolRowMinHeight));
            Changed(nameof(GroupHeaderMinHeight));
        }
    }

    /// <summary>工具行最小高度。</summary>
    public double ToolRowMinHeight => Compact ? _displaySize.CompactToolMinHeight : _displaySize.RegularToolMinHeight;

    /// <summary>分类标题行最小高度。</summary>
    public double GroupHeaderMinHeight => Compact ? _displaySize.CompactGroupMinHeight : _displaySize.RegularGroupMinHeight;

    /// <summary>工具图标尺寸。</summary>
    public double IconSize => _displaySize.IconSize;

    /// <summary>分类标题字体大小。</summary>
    public double GroupTitleFontSize => _displaySize.GroupTitleFontSize;

    /// <summary>分类数量字体大小。</summary>
    public double GroupCountFontSize => _displaySize.GroupCountFontSize;

    /// <summary>可选图文大小。</summary>
    public ReadOnlyCollection<double> FontSizes => SupportedFontSizes;

    /// <summary>当前图文大小。</summary>
    public double FontSize
    {
        get => _displaySize.FontSize;
        set
        {
            // Only values equal to a preset's FontSize are accepted. For example, 14 is ignored
            // without a message, while 15 switches to the second preset with icon 20 and rows of
            // 30 or 34 height.
            if (FontSize == value) return;
            var size = Array.Find(SupportedSizes, candidate => candidate.FontSize == value);
            if (size is null) return;
            _displaySize = size;
            Changed(nameof(FontSize));
            Changed(nameof(IconSize));
            Changed(nameof(GroupTitleFontSize));
            Changed(nameof(GroupCountFontSize));
            Changed(nameof(ToolRowMinHeight));
            Changed(nameof(GroupHeaderMinHeight));
            // Saves only when a store was supplied. The size is applied even if the save fails,
            // and Status reports which outcome happened.
            if (_displaySettings is not null)
                Status = _displaySettings.TrySaveFontSize((int)value)
                    ? "图文大小已保存。"
                    : "图文大小已应用，设置保存失败。";
        }
    }

    /// <summary>图文大小面板是否展开。</summary>
    public bool FontSettingsOpen { get => _fontSettingsOpen; private set { if (_fontSettingsOpen == value) return; _fontSettingsOpen = value; Changed(nameof(FontSettingsOpen)); } }

    /// <summary>最近一次发送的工具标识。</summary>
    public string LastClickedId { get; private set; } = string.Empty;

    /// <summary>当前选择的工具分类。</summary>
    public ToolboxCategory SelectedCategory
    {
        get => _category;
        set
        {
            // Null is ignored. Picking the current category again does nothing, unless a search is
            // active; then it leaves the search. The query is cleared through the field, so
            // Rebuild runs once.
            if (value is null || (_category.Id == value.Id && !IsSearching)) return;
            _category = value;
            _query = string.Empty;
            Changed(nameof(SelectedCategory));
            Changed(nameof(Query));
            Rebuild();
        }
    }

    /// <summary>工具搜索词。</summary>
    public string Query
    {
        get => _query;
        set
        {
            // Null is treated as empty, and an empty or whitespace query ends search mode.
            value ??= string.Empty;
            if (_query == value) return;
            _query = value;
            Changed(nameof(Query));
            Rebuild();
        }
    }

    internal ToolboxViewModel(Func<string, ToolboxDispatchResult> send, string platform, string version, ToolboxDisplaySettingsStore? displaySettings = null)
    {
        _send = send;
        _platform = platform;
        _version = version;
        _displaySettings = displaySettings;
        // With no store, savedSize is null, so nothing matches and the default 13 preset is used.
        var savedSize = displaySettings?.ReadFontSize();
        // A saved size is used only if it equals a preset; any other stored number falls back to
        // the default.
        _displaySize = Array.Find(SupportedSizes, size => size.FontSize == savedSize) ?? DefaultDisplaySize;
        // A synthetic "all" category is placed at index 0 as the first selection, and Rebuild
        // treats that id as no filter.
        Categories = Array.AsReadOnly(new[] { new ToolboxCategory("all", "全部工具", "全部") }
            .Concat(ToolboxCatalog.Categories)
            .ToArray());
        _category = Categories[0];
        // A category with no tools still gets a group here, with an empty tool list.
        _normalGroups = ToolboxCatalog.Categories.Select(category => new ToolboxGroup(category, ToolboxCatalog.Tools.Where(tool => tool.Category.Id == category.Id))).ToArray();
        // The can-execute check also verifies the parameter's type; the execute action casts it
        // directly.
        RunToolCommand = new ToolboxCommand(p => Run((ToolboxTool)p!), p => p is ToolboxTool tool && CanRun(tool));
        ShowInfoCommand = new ToolboxCommand(p => ShowInfo((ToolboxTool)p!));
        ClearSearchCommand = new ToolboxCommand(_ => Query = string.Empty);
        CloseDetailsCommand = new ToolboxCommand(_ => CloseDetails());
        ExpandAllCommand = new ToolboxCommand(_ => { foreach (var g in Groups) g.IsExpanded = true; });
        CollapseAllCommand = new ToolboxCommand(_ => { foreach (var g in Groups) g.IsExpanded = false; });
        ToggleFontSettingsCommand = new ToolboxCommand(_ => FontSettingsOpen = !FontSettingsOpen);
        ResetFontSizeCommand = new ToolboxCommand(_ => FontSize = DefaultDisplaySize.FontSize);
        AboutCommand = new ToolboxCommand(_ =>
        {
            CloseFontSettings();
            _about = true;
            _detailsOpen = true;
            RefreshDetails();
        });
        // Requires a selected tool and no about mode, and uses the same CanRun rule as the row
        // command.
        RunSelectedCommand = new ToolboxCommand(_ => Run(_selectedTool!), _ => !_about && _selectedTool is not null && CanRun(_selectedTool));
        // With no query and the "all" category selected, this fills Groups with every normal
        // group.
        Rebuild();
    }

    /// <summary>
    /// The commands are refreshed by hand because their can-execute depends on _hasDocument, which
    /// raises no change notification of its own.
    /// </summary>
    internal void UpdateHost(bool hasDocument, string message)
    {
        _hasDocument = hasDocument; Status = message;
        RunToolCommand.Refresh(); RunSelectedCommand.Refresh(); Changed(nameof(CanRunSelected));
    }

    internal void Report(string message) => Status = message;

    /// <summary>
    /// Does nothing while the pane is closed, is in about mode, or has no tool selected.
    /// </summary>
    internal void OpenHelp()
    {
        if (CanShowHelp)
            HelpRequested?.Invoke(_selectedTool!);
    }

    /// <summary>
    /// The selected tool is kept, but CanShowHelp and CanRunSelected become false until the pane
    /// opens again.
    /// </summary>
    internal void CloseDetails() { _detailsOpen = false; RefreshDetails(); }

    internal void CloseFontSettings() => FontSettingsOpen = false;

    /// <summary>
    /// A non-empty UnavailableReason for the current platform blocks running; that same text
    /// appears in DetailNotes.
    /// </summary>
    private bool CanRun(ToolboxTool tool) => _hasDocument && tool.UnavailableReason(_platform).Length == 0;

    private void Run(ToolboxTool tool)
    {
        // Status always shows the host's message. LastClickedId changes only when the result
        // reports the command as Sent.
        var result = _send(tool.Id);
        Status = result.Message;
        if (result.Sent) { LastClickedId = tool.Id; Changed(nameof(LastClickedId)); }
    }

    private void ShowInfo(ToolboxTool tool)
    {
        // The font-size panel is closed whenever the details pane opens.
        CloseFontSettings();
        _selectedTool = tool; _about = false; _detailsOpen = true; RefreshDetails();
    }

    private void Rebuild()
    {
        BeforeResultsChanged?.Invoke(this, EventArgs.Empty);
        var search = IsSearching;
        // In search mode, the matches from the whole catalog are grouped by category id in the
        // order the categories first appear, and new group objects are created each time.
        // Otherwise the cached groups are filtered, keeping all of them for "all" or only the
        // matching one.
        var groups = search
            ? ToolboxSearch.Find(ToolboxCatalog.Tools, Query).GroupBy(tool => tool.Category.Id)
                .Select(group => new ToolboxGroup(group.First().Category, group)).ToArray()
            : _normalGroups.Where(group => SelectedCategory.Id == "all" || group.Category.Id == SelectedCategory.Id).ToArray();
        // Clearing and re-adding raises a collection reset followed by one add notification for
        // each group.
        Groups.Clear(); foreach (var group in groups) Groups.Add(group);
        // These properties are computed from Groups and Query, so they must be announced after
        // Groups has been refilled.
        Changed(nameof(ResultLabel)); Changed(nameof(IsSearching)); Changed(nameof(HasNoResults));
        ResultsChanged?.Invoke(this, EventArgs.Empty);
    }

    private void RefreshDetails()
    {
        // Every detail property is computed from _detailsOpen, _about and _selectedTool, so all of
        // them are announced together after any of those fields changes.
        foreach (var name in new[] { nameof(DetailsOpen), nameof(CanShowHelp), nameof(CanRunSelected), nameof(DetailTitle), nameof(DetailDescription), nameof(DetailCommand), nameof(DetailNotes) }) Changed(name);
        RunSelectedCommand.Refresh();
    }

    private void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Bundles the font size, icon size, row heights and header heights that change together when
    /// one preset is chosen.
    /// </summary>
    private sealed record DisplaySize(
        double FontSize,
        double IconSize,
        double CompactToolMinHeight,
        double RegularToolMinHeight,
        double GroupTitleFontSize,
        double GroupCountFontSize,
        double CompactGroupMinHeight,
        double RegularGroupMinHeight);

    /// <summary>
    /// The default preset, with font size 13, used for the first display and by
    /// ResetFontSizeCommand.
    /// </summary>
    private static readonly DisplaySize DefaultDisplaySize = new(13, 16, 28, 34, 13, 12, 26, 30);
    private static readonly DisplaySize[] SupportedSizes =
    [
        DefaultDisplaySize,
        new(15, 20, 30, 36, 14, 13, 27, 31),
        new(17, 24, 32, 38, 15, 14, 28, 32)
    ];
    /// <summary>
    /// The presets' font sizes in preset order (13, 15, 17), offered as the only selectable values.
    /// </summary>
    private static readonly ReadOnlyCollection<double> SupportedFontSizes =
        Array.AsReadOnly(SupportedSizes.Select(size => size.FontSize).ToArray());
    
    /// <summary>
    /// Raised before Groups is cleared, so listeners can record view state before the items are
    /// replaced.
    /// </summary>
    internal event EventHandler? BeforeResultsChanged;
    /// <summary>
    /// Raised last in Rebuild, after Groups and its count properties have been updated.
    /// </summary>
    internal event EventHandler? ResultsChanged;
    /// <summary>
    /// Receives the tool shown in the details pane when OpenHelp passes its check.
    /// </summary>
    internal event Action<ToolboxTool>? HelpRequested;

    public event PropertyChangedEventHandler? PropertyChanged;
}
