/*
 * Builds the toolbox's command catalog and the editable drafts behind its settings screens.
 * `Create` gathers native CAD tools and, optionally, business-catalog buttons into
 * `ToolboxCommandDefinition` objects. Each definition's id is a source prefix plus the lowercased
 * dispatch id, and the catalog indexes these ids case-insensitively for `Find`. The draft classes
 * copy state into observable fields with `From`, and `Apply` validates those fields and writes
 * them back, throwing `InvalidOperationException` on bad input. The layout, page, group and entry
 * classes are read-only snapshots of the toolbox structure.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SoldaTor.OperateWizard.Models;

namespace SoldaTor.OperateWizard.Toolsets;

public sealed class ToolboxCommandDefinition {
    /// <summary>
    /// The id comes from `GetCommandId`, so a blank `dispatchId` throws `ArgumentException`. For
    /// category ids, null becomes an empty list, blank ids are dropped and exact duplicates are
    /// removed case-sensitively. For example, ["A","a"," ","A"] becomes ["A","a"].
    /// </summary>
    internal ToolboxCommandDefinition(ToolboxCommandSource source, string dispatchId, string title, string tooltip, string iconId, string? disabledReason, IEnumerable<string>? categoryIds = null) {
        Id = ToolboxCommandCatalog.GetCommandId(source, dispatchId); Source = source; DispatchId = dispatchId; Title = title; Tooltip = tooltip; IconId = iconId;
        DisabledReason = disabledReason;
        CategoryIds = Array.AsReadOnly((categoryIds ?? Array.Empty<string>()).Where(id=>!string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToArray());
    }
    public string Id { get; } public ToolboxCommandSource Source { get; } public string DispatchId { get; } public string Title { get; }
    public string Tooltip { get; } public string IconId { get; } public string? DisabledReason { get; }
    public IReadOnlyList<string> CategoryIds { get; }
}

public sealed class ToolboxCommandCatalog {
    internal const string CadCraftIconPrefix = "cadcraft:";
    private readonly IReadOnlyDictionary<string, ToolboxCommandDefinition> _byId;
    /// <summary>
    /// `ToDictionary` throws if two commands share an id ignoring case. `Create` avoids this by
    /// grouping each source case-insensitively and giving its two sources different prefixes.
    /// </summary>
    private ToolboxCommandCatalog(IEnumerable<ToolboxCommandDefinition> commands) { var values = commands.ToArray(); Commands = Array.AsReadOnly(values); _byId = values.ToDictionary(command => command.Id, StringComparer.OrdinalIgnoreCase); }
    public IReadOnlyList<ToolboxCommandDefinition> Commands { get; }
    /// <summary>
    /// The lookup ignores case, so "AUTOCAD:LINE" finds "autocad:line". An unknown id returns null.
    /// </summary>
    public ToolboxCommandDefinition? Find(string commandId) => _byId.TryGetValue(commandId, out var command) ? command : null;

    /// <summary>
    /// For example, `AutoCadNative` with "LINE" gives "autocad:line". Any source outside the three
    /// handled cases throws `ArgumentOutOfRangeException`.
    /// </summary>
    public static string GetCommandId(ToolboxCommandSource source, string dispatchId) {
        if (string.IsNullOrWhiteSpace(dispatchId)) throw new ArgumentException("Command identity is required.", nameof(dispatchId));
        return (source switch {
            ToolboxCommandSource.AutoCadNative => "autocad:", ToolboxCommandSource.LightningCad => "lightningcad:",
            ToolboxCommandSource.LocalLisp => ToolboxUserCommand.IdPrefix,
            _ => throw new ArgumentOutOfRangeException(nameof(source))
        }) + dispatchId.ToLowerInvariant();
    }

    /// <summary>
    /// Native tools are flattened across every page and group. Only the first tool with a given id,
    /// ignoring case, is kept. Its icon is the tool icon with `CadCraftIconPrefix` added.
    /// </summary>
    public static ToolboxCommandCatalog Create(OperateWizardCatalog? businessCatalog = null) {
        var commands = CadToolsetsCatalog.Pages
            .SelectMany(page => page.Groups)
            .SelectMany(group => group.Tools)
            .GroupBy(tool => tool.Id, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .Select(tool => new ToolboxCommandDefinition(ToolboxCommandSource.AutoCadNative, tool.Id, tool.Title, tool.Tooltip,
                CadCraftIconPrefix + tool.Icon, tool.DisabledReason))
            .ToList();
        // Business commands are appended after the native ones. Each button is paired with its
        // category and grouped by command id ignoring case. The first button supplies the title
        // and tooltip, every category in the group becomes a category id, the command id itself
        // serves as the icon id, and there is no disabled reason.
        if (businessCatalog is not null) {
            var businessCommands = businessCatalog.Categories.SelectMany(category => category.CommandsById.Values.Select(button => new { category, button }))
                .GroupBy(item => item.button.CommandId, StringComparer.OrdinalIgnoreCase);
            foreach (var group in businessCommands) {
                var button = group.First().button;
                commands.Add(new ToolboxCommandDefinition(ToolboxCommandSource.LightningCad, button.CommandId,
                    button.CmdChsName, button.ToolTipText, GetCommandId(ToolboxCommandSource.LightningCad, button.CommandId), null,
                    group.Select(item => item.category.CategoryId)));
            }
        }
        return new ToolboxCommandCatalog(commands);
    }
}

/// <summary>
/// `Value` is fixed at construction, while `Label` can be changed internally and raises a change
/// notification.
/// </summary>
public sealed class ToolboxChoice<T> : ObservableObject {
     private string _label;
     public ToolboxChoice(T value, string label) { Value = value; _label = label; }
     public T Value { get; }
     public string Label { get => _label; internal set => SetProperty(ref _label, value); }
 }

public sealed partial class ToolboxSettingsDraft : ObservableObject {
    /// <summary>
    /// The numbers are held as text so an edit can be invalid until `Apply` parses it.
    /// </summary>
    [ObservableProperty] private string _navigationWidth = "84";
    [ObservableProperty] private string _minimumHeight = "46";
    [ObservableProperty] private ToolboxTabDisplayMode _displayMode;
    [ObservableProperty] private bool _compactUsesIcon;
    [ObservableProperty] private ToolboxIconPlacement _iconPlacement;

    /// <summary>
    /// Numbers are formatted with the invariant culture, and `ReadNumber` falls back to that
    /// culture when reading them back.
    /// </summary>
    internal static ToolboxSettingsDraft From(ToolboxUserState state) =>
        new() { NavigationWidth = state.NavigationWidth.ToString(CultureInfo.InvariantCulture), MinimumHeight = state.DefaultTabMinimumHeight.ToString(CultureInfo.InvariantCulture), DisplayMode = state.DisplayMode, CompactUsesIcon = state.CompactUsesIcon, IconPlacement = state.IconPlacement };

    /// <summary>
    /// Both ranges are inclusive: width 36–180 and minimum height 28–160.
    /// </summary>
    internal void Apply(ToolboxUserState state) {
        state.NavigationWidth = ReadNumber(NavigationWidth, 36, 180, "页面栏宽度");
        state.DefaultTabMinimumHeight = ReadNumber(MinimumHeight, 28, 160, "页签最小高度");
        state.DisplayMode = DisplayMode; state.CompactUsesIcon = CompactUsesIcon; state.IconPlacement = IconPlacement;
    }

    /// <summary>
    /// Parsing tries the current culture first and then the invariant culture. Text that is null or
    /// unparsable, or a value that is not finite or lies outside [min, max], throws with the label
    /// and range in the message.
    /// </summary>
    internal static double ReadNumber(string? text, double min, double max, string label) {
        if ((!double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value) &&
             !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) || !ToolboxUserState.Finite(value) || value < min || value > max) throw new InvalidOperationException($"{label}须为 {min}–{max}。");
        return value;
    }
}

public sealed partial class ToolboxPageDraft : ObservableObject {
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _compactLabel = "";
    [ObservableProperty] private string _iconId = "";
    [ObservableProperty] private string _minimumHeight = "";
    /// <summary>
    /// Unlike the height, this value is copied to the page without any range check.
    /// </summary>
    [ObservableProperty] private int _maxCharactersPerLine;
    [ObservableProperty] private ToolboxTabDisplayMode _displayMode = ToolboxTabDisplayMode.Inherit;
    [ObservableProperty] private ToolboxIconPlacement _iconPlacement = ToolboxIconPlacement.Inherit;

    /// <summary>
    /// A null page height becomes an empty string, and `Apply` turns blank text back into null.
    /// </summary>
    internal static ToolboxPageDraft From(ToolboxPageState page) =>
        new() { Title = page.Title, CompactLabel = page.CompactLabel, IconId = page.IconId, MinimumHeight = page.MinimumHeight?.ToString(CultureInfo.InvariantCulture) ?? "", MaxCharactersPerLine = page.MaxCharactersPerLine, DisplayMode = page.DisplayMode, IconPlacement = page.IconPlacement };

    /// <summary>
    /// The title must not be blank. The trimmed compact label may be empty or exactly one text
    /// element, so a surrogate pair or a combining sequence counts as one. The height is either
    /// blank, which stores null, or 28–160.
    /// </summary>
    internal void Apply(ToolboxPageState page) {
        if (string.IsNullOrWhiteSpace(Title)) throw new InvalidOperationException("页面名称不能为空。");
        if (!string.IsNullOrWhiteSpace(CompactLabel) && new StringInfo(CompactLabel.Trim()).LengthInTextElements > 1) throw new InvalidOperationException("窄栏简称最多填写一个字。");
        page.Title = Title.Trim(); page.CompactLabel = CompactLabel.Trim(); page.IconId = IconId;
        page.MinimumHeight = string.IsNullOrWhiteSpace(MinimumHeight) ? null : ToolboxSettingsDraft.ReadNumber(MinimumHeight, 28, 160, "页签最小高度");
        page.MaxCharactersPerLine = MaxCharactersPerLine; page.DisplayMode = DisplayMode; page.IconPlacement = IconPlacement;
    }
}

/// <summary>
/// Each constructor copies its input sequence into a read-only array, so later changes to the
/// source collection do not reach the snapshot.
/// </summary>
public sealed class ToolboxLayout { public ToolboxLayout(string id, string title, IEnumerable<ToolboxPage> pages){Id=id;Title=title;Pages=Array.AsReadOnly(pages.ToArray());} public string Id{get;} public string Title{get;} public IReadOnlyList<ToolboxPage> Pages{get;} }
public sealed class ToolboxPage { public ToolboxPage(string id,string title,IEnumerable<ToolboxGroup> groups){Id=id;Title=title;Groups=Array.AsReadOnly(groups.ToArray());} public string Id{get;} public string Title{get;} public IReadOnlyList<ToolboxGroup> Groups{get;} }
public sealed class ToolboxGroup { public ToolboxGroup(string id,string title,IEnumerable<ToolboxEntry> entries){Id=id;Title=title;Entries=Array.AsReadOnly(entries.ToArray());} public string Id{get;} public string Title{get;} public IReadOnlyList<ToolboxEntry> Entries{get;} }
public sealed class ToolboxEntry { public ToolboxEntry(string id,string commandId,bool isLarge){Id=id;CommandId=commandId;IsLarge=isLarge;} public string Id{get;} public string CommandId{get;} public bool IsLarge{get;} }
