/*
 * Defines the persisted toolbox settings tree: user-wide display options, a list of profiles whose
 * pages point at catalog page templates, and registered Lisp files with the commands read from
 * them. Each level's Copy builds new lists, so an edited copy does not alter the original's lists.
 * Create builds the default state, a built-in profile plus a personal duplicate, and can carry
 * collapsed groups and hidden tools over from older preferences. Validate checks ranges,
 * uniqueness and the built-in profile's fixed shape, throwing InvalidOperationException with a
 * user-facing message. It also repairs a few fields in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json.Serialization;

namespace SoldaTor.OperateWizard.Toolsets;

[Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
public sealed class ToolboxUserState
{
    /// <summary>
    /// The profile session and Validate reject any stored Version other than this.
    /// </summary>
    public const int CurrentVersion = 1;
    public const string BuiltInProfileId = "cadcraft";
    public int Version { get; set; } = CurrentVersion;
    public string ActiveProfileId { get; set; } = BuiltInProfileId;
    public double NavigationWidth { get; set; } = 84;
    public double DefaultTabMinimumHeight { get; set; } = 46;
    public ToolboxTabDisplayMode DisplayMode { get; set; } = ToolboxTabDisplayMode.IconAndText;
    public bool CompactUsesIcon { get; set; }
    public ToolboxIconPlacement IconPlacement { get; set; } = ToolboxIconPlacement.Beside;
    public List<ToolboxProfileState> Profiles { get; set; } = [];
    /// <summary>Local .lsp files registered with the toolbox.</summary>
    public List<ToolboxLispFile> LispFiles { get; set; } = [];
    /// <summary>Commands read from the registered .lsp files.</summary>
    public List<ToolboxUserCommand> UserCommands { get; set; } = [];
    /// <summary>
    /// Null Lisp file and command lists become empty lists in the copy, while Profiles is copied
    /// element by element.
    /// </summary>
    public ToolboxUserState Copy() => new()
    {
        Version = Version,
        ActiveProfileId = ActiveProfileId,
        NavigationWidth = NavigationWidth,
        DefaultTabMinimumHeight = DefaultTabMinimumHeight,
        DisplayMode = DisplayMode,
        CompactUsesIcon = CompactUsesIcon,
        IconPlacement = IconPlacement,
        Profiles = Profiles.Select(profile => profile.Copy()).ToList(),
        LispFiles = (LispFiles ?? []).Select(file => file.Copy()).ToList(),
        UserCommands = (UserCommands ?? []).Select(command => command.Copy()).ToList()
    };

    /// <summary>
    /// Always yields two profiles, the built-in one and an active personal duplicate. The
    /// duplicate's id is "legacy" when older preferences are migrated and "personal" otherwise.
    /// </summary>
    internal static ToolboxUserState Create(CadToolsetsPreferences? legacy)
    {
        var next = new ToolboxUserState();
        var builtIn = CreateProfile(BuiltInProfileId, "CADCraft 原版");
        next.Profiles.Add(builtIn);
        var personal = builtIn.Copy();
        personal.Id = legacy is null ? "personal" : "legacy";
        personal.Name = "我的工具箱";
        next.Profiles.Add(personal);
        next.ActiveProfileId = personal.Id;
        if (legacy is null)
            return next;
        // Keeps the legacy selected page only if that id exists among the pages; otherwise the
        // first page is selected.
        personal.SelectedPageId = personal.Pages.Any(page => page.Id == legacy.SelectedPage)
            ? legacy.SelectedPage
            : personal.Pages[0].Id;
        var source = legacy.Copy();
        foreach (var page in personal.Pages)
        {
            var template = CadToolsetsCatalog.Pages.First(p => p.Id == page.SourcePageId);
            // Keeps only the collapsed group ids that belong to this page's template, so groups
            // from the other page are not copied in.
            page.CollapsedGroups = [.. source.CollapsedGroups.Where(id => template.Groups.Any(group => group.Id == id))];
            // Entry ids stored by the legacy preferences are taken as they are. Otherwise each
            // hidden tool id becomes an entry id for every group of this page's template that
            // contains it, so tool t in group g becomes "cadcraft/g/t".
            page.HiddenEntryIds = source.HiddenEntryIds is null
                ? [.. template.Groups.SelectMany(group => group.Tools.Where(tool => source.HiddenTools.Contains(tool.Id))
                    .Select(tool => $"cadcraft/{group.Id}/{tool.Id}"))]
                : [.. source.HiddenEntryIds];
        }

        return next;
    }

    /// <summary>
    /// Builds one page per catalog page, using the catalog id as the page id, and selects
    /// "Drafting".
    /// </summary>
    internal static ToolboxProfileState CreateProfile(string id, string name) => new()
    {
        Id = id,
        Name = name,
        Pages = [.. CadToolsetsCatalog.Pages.Select(page => CreatePage(page.Id, page.Id))],
        SelectedPageId = "Drafting"
    };

    /// <summary>
    /// With no id given, a new GUID in "N" format is used (32 hex digits, no hyphens). The compact
    /// label and icon are the drafting ones for the Drafting template and the modeling ones for any
    /// other template.
    /// </summary>
    internal static ToolboxPageState CreatePage(string sourcePageId, string? id = null)
    {
        var source = CadToolsetsCatalog.Pages.First(page => page.Id == sourcePageId);
        return new ToolboxPageState
        {
            Id = id ?? Guid.NewGuid().ToString("N"),
            SourcePageId = source.Id,
            Title = source.Title,
            CompactLabel = source.Id == "Drafting" ? "绘" : "模",
            IconId = source.Id == "Drafting" ? "Polyline" : "Orbit"
        };
    }

    internal void Validate()
    {
        if (Version != CurrentVersion)
            throw new InvalidOperationException("工具箱设置版本不受支持，请使用匹配的程序版本。");
        // Finite is checked first because NaN fails both range comparisons and would otherwise
        // pass.
        if (!Finite(NavigationWidth) || NavigationWidth is < 36 or > 180
            || !Finite(DefaultTabMinimumHeight) || DefaultTabMinimumHeight is < 28 or > 160)
            throw new InvalidOperationException("页面栏宽度须为 36–180，默认页签最小高度须为 28–160。");
        // Inherit is allowed only on pages, since the user-wide values are what pages inherit
        // from.
        if (!Enum.IsDefined(typeof(ToolboxTabDisplayMode), DisplayMode) || DisplayMode == ToolboxTabDisplayMode.Inherit
            || !Enum.IsDefined(typeof(ToolboxIconPlacement), IconPlacement) || IconPlacement == ToolboxIconPlacement.Inherit)
            throw new InvalidOperationException("工具箱显示方式不受支持。");
        if (Profiles is null || Profiles.Count is 0 or > 50)
            throw new InvalidOperationException("工具箱须保留至少一个方案，最多支持 50 个方案。");
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // Names are compared trimmed and case-insensitively, so "Work" and " work " collide. Ids
        // must match exactly.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var profile in Profiles)
        {
            if (profile is null || string.IsNullOrWhiteSpace(profile.Id) || !ids.Add(profile.Id)
                || string.IsNullOrWhiteSpace(profile.Name) || !names.Add(profile.Name.Trim()))
                throw new InvalidOperationException("方案标识须唯一，名称不能为空或重复。");
            if (profile.Pages is null || profile.Pages.Count is 0 or > 50)
                throw new InvalidOperationException("每个方案须保留至少一个页面，最多支持 50 个页面。");
            var pageIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var page in profile.Pages)
            {
                // Page ids only need to be unique within their own profile.
                if (page is null || string.IsNullOrWhiteSpace(page.Id) || !pageIds.Add(page.Id)
                    || !CadToolsetsCatalog.Pages.Any(source => source.Id == page.SourcePageId))
                    throw new InvalidOperationException("页面标识须唯一，并引用已知的绘图或建模模板。");
                // An empty compact label is allowed. A non-empty one must be a single text
                // element, so one emoji or combined character counts as one.
                if (string.IsNullOrWhiteSpace(page.Title) || !string.IsNullOrEmpty(page.CompactLabel)
                    && new System.Globalization.StringInfo(page.CompactLabel).LengthInTextElements > 1)
                    throw new InvalidOperationException("页面名称不能为空，窄栏简称最多一个字。");
                // A null MinimumHeight means the user-wide default applies. MaxCharactersPerLine 0
                // means no wrap limit.
                if (page.MinimumHeight is { } minimumHeight && (!Finite(minimumHeight) || minimumHeight is < 28 or > 160)
                    || page.MaxCharactersPerLine is < 0 or > 12
                    || !Enum.IsDefined(typeof(ToolboxTabDisplayMode), page.DisplayMode)
                    || !Enum.IsDefined(typeof(ToolboxIconPlacement), page.IconPlacement))
                    throw new InvalidOperationException("页签高度须为 28–160，每行字数须为 0（自动）至 12，显示方式须有效。");
                // Null lists are replaced with empty ones so later code can enumerate them without
                // null checks.
                page.CollapsedGroups ??= [];
                page.HiddenEntryIds ??= [];
            }
            // A selected page that no longer exists is reset to the first page instead of being
            // rejected.
            if (!profile.Pages.Any(page => page.Id == profile.SelectedPageId))
                profile.SelectedPageId = profile.Pages[0].Id;
        }
        var builtIn = Profiles.FirstOrDefault(profile => profile.Id == BuiltInProfileId);
        // The built-in profile must keep its exact name and exactly two pages, Drafting then
        // Modeling, each with a matching template.
        if (builtIn is null || builtIn.Name != "CADCraft 原版" || builtIn.Pages.Count != 2
            || builtIn.Pages[0].Id != "Drafting" || builtIn.Pages[0].SourcePageId != "Drafting"
            || builtIn.Pages[1].Id != "Modeling" || builtIn.Pages[1].SourcePageId != "Modeling")
            throw new InvalidOperationException("内置 CADCraft 方案的身份和结构须保留。");
        // An active id that matches no profile falls back to the built-in profile.
        if (!Profiles.Any(profile => profile.Id == ActiveProfileId))
            ActiveProfileId = BuiltInProfileId;
    }

    internal static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}

[Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
public sealed class ToolboxProfileState
{
    /// <summary>
    /// Derived from Id and kept out of the JSON.
    /// </summary>
    [JsonIgnore]
    public bool IsBuiltIn => Id == ToolboxUserState.BuiltInProfileId;
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string SelectedPageId { get; set; } = "";
    public List<ToolboxPageState> Pages { get; set; } = [];
    public ToolboxProfileState Copy() => new()
    {
        Id = Id,
        Name = Name,
        SelectedPageId = SelectedPageId,
        Pages = Pages.Select(page => page.Copy()).ToList()
    };
}

[Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
public sealed class ToolboxPageState
{
    public string Id { get; set; } = "";
    public string SourcePageId { get; set; } = "Drafting";
    public string Title { get; set; } = "";
    public string CompactLabel { get; set; } = "";
    public string IconId { get; set; } = "";
    /// <summary>
    /// Null means the tab takes the user-wide DefaultTabMinimumHeight.
    /// </summary>
    public double? MinimumHeight { get; set; }
    public int MaxCharactersPerLine { get; set; }
    public ToolboxTabDisplayMode DisplayMode { get; set; } = ToolboxTabDisplayMode.Inherit;
    public ToolboxIconPlacement IconPlacement { get; set; } = ToolboxIconPlacement.Inherit;
    public double ScrollOffset { get; set; }
    public List<string> CollapsedGroups { get; set; } = [];
    public List<string> HiddenEntryIds { get; set; } = [];
    /// <summary>
    /// Null group and entry lists become empty lists in the copy.
    /// </summary>
    public ToolboxPageState Copy() => new()
    {
        Id = Id,
        SourcePageId = SourcePageId,
        Title = Title,
        CompactLabel = CompactLabel,
        IconId = IconId,
        MinimumHeight = MinimumHeight,
        MaxCharactersPerLine = MaxCharactersPerLine,
        DisplayMode = DisplayMode,
        IconPlacement = IconPlacement,
        CollapsedGroups = [.. CollapsedGroups ?? []],
        HiddenEntryIds = [.. HiddenEntryIds ?? []],
        ScrollOffset = ScrollOffset
    };
}
