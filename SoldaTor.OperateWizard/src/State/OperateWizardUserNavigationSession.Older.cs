/*
 * Keeps the current user's navigation settings in the user-scoped settings store and holds them
 * consistent with the catalog's categories, groups and commands. The constructor copies catalog
 * defaults and loads the saved section, then passes it through Sanitize. If the section is
 * missing, has another schema version or fails to load, the constructor uses catalog-derived
 * defaults instead. TryUpdate and RecordUsage both work on a deep clone, sanitize it and save it.
 * TryUpdate replaces State only after a successful save, while RecordUsage replaces State before
 * saving, so a failed save keeps the new usage in memory. Sanitize drops ids the catalog no longer
 * knows, removes duplicates and resets undefined enum values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Alrato.Core.FsSettings;
using SoldaTor.OperateWizard.Configuration;
using SoldaTor.OperateWizard.Models;
using Serilog;
using System.Text.Json;

namespace SoldaTor.OperateWizard.State;

/// <summary>当前用户导航配置的加载、清洗和带回滚保存。</summary>
public sealed class OperateWizardUserNavigationSession
{
    /// <summary>
    /// Quick section ids are filtered against this set with case-sensitive comparison, so an id
    /// that differs only in letter case is dropped.
    /// </summary>
    private static readonly HashSet<string> AllowedQuickSectionIds = new(["favorites", "recent", "frequent"], StringComparer.Ordinal);
    /// <summary>当前用户设置 section key，不随单个命令上下文切换。</summary>
    public const string SectionKey = "operateWizard.userNavigation";

    private readonly IScopedSettingsStore _settingsStore;
    private readonly OperateWizardLayoutDefaults _defaults;
    /// <summary>
    /// This default is captured once and used twice: when building the default state, and when
    /// Sanitize fills a null PositionMappingEnabled.
    /// </summary>
    private readonly bool _positionMappingEnabledDefault;
    private readonly bool _showGroupToolbarTitleBarDefault;
    private readonly bool _rememberGroupToolbarLayoutDefault;
    private readonly bool _restoreOpenGroupToolbarsDefault;
    private readonly bool _avoidGroupToolbarOverlapOnDrawingAreaChangeDefault;
    /// <summary>
    /// Categories with a blank CategoryId are excluded, so Sanitize deletes any saved state stored
    /// under such ids; duplicate ids make ToDictionary throw here, before the try block.
    /// </summary>
    private readonly IReadOnlyDictionary<string, CategoryModel> _categories;

    /// <summary>使用当前 catalog 的默认值和分类约束创建会话。</summary>
    public OperateWizardUserNavigationSession(IScopedSettingsStore settingsStore, OperateWizardCatalog catalog)
    {
        _settingsStore = settingsStore ?? throw new ArgumentNullException(nameof(settingsStore));
        if (catalog == null) throw new ArgumentNullException(nameof(catalog));
        _defaults = catalog.Defaults;
        _positionMappingEnabledDefault = catalog.KeyboardNavigation.PositionMappingEnabledByDefault;
        _showGroupToolbarTitleBarDefault = catalog.GroupToolbarOptions.ShowTitleBar;
        _rememberGroupToolbarLayoutDefault = catalog.GroupToolbarOptions.RememberLayout;
        _restoreOpenGroupToolbarsDefault = catalog.GroupToolbarOptions.RestoreOpenToolbars;
        _avoidGroupToolbarOverlapOnDrawingAreaChangeDefault = catalog.GroupToolbarOptions.AvoidOverlapOnDrawingAreaChange;
        _categories = catalog.Categories.Where(static category => !string.IsNullOrWhiteSpace(category.CategoryId))
            .ToDictionary(static category => category.CategoryId, StringComparer.Ordinal);
        // The defaults stay in place when LoadSection returns null or a state with a different
        // schema version; such a state is discarded, not migrated.
        State = CreateDefaultState();
        try
        {
            var loaded = _settingsStore.LoadSection<OperateWizardUserNavigationState>(
                SettingsScope.User,
                SectionKey);
            // A null result makes the null-conditional comparison false, so null falls through to
            // the defaults.
            if (loaded?.SchemaVersion == OperateWizardUserNavigationState.CurrentSchemaVersion)
            {
                State = loaded;
            }
            // Sanitize also runs on the defaults, which normalises the default shortcut text and
            // applies the quick-section collapse rule.
            Sanitize(State);
        }
        catch (Exception exception)
        {
            LoadWarning = $"导航设置读取失败，已使用默认值：{exception.Message}";
            Log.Error(exception, "读取操作向导用户导航设置失败");
            // This path is reached when either LoadSection or Sanitize throws, and the fresh
            // default state assigned here is not passed through Sanitize.
            State = CreateDefaultState();
        }
    }

    /// <summary>当前已加载并清洗的用户导航状态。</summary>
    public OperateWizardUserNavigationState State { get; private set; }

    /// <summary>读取时发生的可恢复问题；不影响正常使用。</summary>
    public string? LoadWarning { get; }

    /// <summary>获取分类运行时状态；目标分类不存在时创建默认状态。</summary>
    public OperateWizardCategoryNavigationState GetCategory(string categoryId)
    {
        // The new entry is added to State directly and is not saved; it is persisted only by a
        // later successful save, and Sanitize removes it if the id is not a catalog category.
        if (!State.Categories.TryGetValue(categoryId, out var category))
        {
            category = new OperateWizardCategoryNavigationState();
            State.Categories[categoryId] = category;
        }
        return category;
    }

    /// <summary>在快照上应用显式操作，仅在保存成功后替换当前状态。</summary>
    public bool TryUpdate(Action<OperateWizardUserNavigationState> update, out string? errorMessage)
    {
        if (update == null) throw new ArgumentNullException(nameof(update));
        // Clone copies every list and dictionary, so the delegate cannot reach State; if the save
        // throws, State still refers to the previous object.
        var candidate = Clone(State);
        // Exceptions from the delegate or from Sanitize are not caught here and reach the caller,
        // with State unchanged.
        update(candidate);
        Sanitize(candidate);
        try
        {
            _settingsStore.SaveSection(SettingsScope.User, SectionKey, candidate);
            State = candidate;
            errorMessage = null;
            return true;
        }
        catch (Exception exception)
        {
            errorMessage = $"导航设置保存失败，操作已回滚：{exception.Message}";
            Log.Error(exception, "保存操作向导用户导航设置失败，显式操作已回滚");
            return false;
        }
    }

    /// <summary>记录一次真正执行命令的使用量，并修剪保留期之前的记录。</summary>
    public bool RecordUsage(string categoryId, string commandId, DateTime usedUtc, out string? warning)
    {
        var candidate = Clone(State);
        var category = GetOrCreateCategory(candidate, categoryId);
        if (!category.Usage.TryGetValue(commandId, out var usage))
        {
            usage = new OperateWizardCommandUsageState();
            category.Usage[commandId] = usage;
        }
        // SpecifyKind only relabels the kind without shifting the clock value, whereas
        // ToUniversalTime on the next line converts Local and Unspecified values from local time.
        usage.LastUsedUtc = DateTime.SpecifyKind(usedUtc, DateTimeKind.Utc);
        var utcDay = usedUtc.ToUniversalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        usage.DailyCounts.TryGetValue(utcDay, out var previousCount);
        // The day counter saturates at int.MaxValue instead of overflowing.
        usage.DailyCounts[utcDay] = previousCount == int.MaxValue ? int.MaxValue : previousCount + 1;
        // With UsageRetentionDays of 30 and today as day D, entries from day D-29 through day D
        // are kept.
        PruneUsage(candidate, usedUtc.Date);
        Sanitize(candidate);
        // State is replaced before the save so the count is not lost; the next successful save of
        // any kind writes it out.
        State = candidate;
        try
        {
            _settingsStore.SaveSection(SettingsScope.User, SectionKey, candidate);
            warning = null;
            return true;
        }
        catch (Exception exception)
        {
            // 命令已经成功执行；使用记录是排序辅助数据，失败时保留新状态并等待后续成功保存。
            warning = $"命令已执行，但使用记录保存失败：{exception.Message}";
            Log.Warning(exception, "保存操作向导使用记录失败，不影响命令执行");
            return false;
        }
    }

    /// <summary>导出当前清洗后的状态 JSON。</summary>
    public string ExportStateJson()
    {
        // The JsonPropertyName and JsonStringEnumConverter attributes on the state types decide
        // the property names and write enums as text.
        return JsonSerializer.Serialize(State, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Every catalog category gets an empty entry, so sanitizing the defaults adds no categories.
    /// </summary>
    private OperateWizardUserNavigationState CreateDefaultState()
    {
        var state = new OperateWizardUserNavigationState
        {
            CommandViewMode = _defaults.CommandViewMode,
            AutoCollapseUnpinnedGroups = _defaults.AutoCollapseUnpinnedGroups,
            PositionMappingEnabled = _positionMappingEnabledDefault,
            QuickCommandViewMode = _defaults.QuickCommandViewMode,
            QuickAutoCollapseSections = _defaults.QuickAutoCollapseSections,
            ShowQuickToolbar = _defaults.ShowQuickToolbar,
            ShowGroupToolbar = _defaults.ShowGroupToolbar,
            ShowGroupToolbarTitleBar = _showGroupToolbarTitleBarDefault,
            RememberGroupToolbarLayout = _rememberGroupToolbarLayoutDefault,
            RestoreOpenGroupToolbars = _restoreOpenGroupToolbarsDefault,
            AvoidGroupToolbarOverlapOnDrawingAreaChange = _avoidGroupToolbarOverlapOnDrawingAreaChangeDefault,
            SpacingDensity = _defaults.SpacingDensity
        };
        // Only the favorites section starts expanded, and only when the catalog asks for it.
        state.ExpandedQuickSections = _defaults.FavoriteSectionExpanded ? ["favorites"] : [];
        state.VisibleQuickSections = CreateDefaultVisibleQuickSections();

        foreach (var id in _categories.Keys)
        {
            state.Categories[id] = new OperateWizardCategoryNavigationState();
        }
        return state;
    }

    private List<string> CreateDefaultVisibleQuickSections()
    {
        // A null list becomes empty; unknown ids are dropped and repeats removed, keeping
        // first-occurrence order.
        return (_defaults.DefaultVisibleQuickSections ?? [])
            .Where(AllowedQuickSectionIds.Contains)
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Sanitize changes the object in place and is idempotent; categories are handled before quick
    /// sections, though the two parts are independent.
    /// </summary>
    private void Sanitize(OperateWizardUserNavigationState state)
    {
        // The current version is stamped so that a saved state always passes the version check on
        // the next load.
        state.SchemaVersion = OperateWizardUserNavigationState.CurrentSchemaVersion;
        state.PositionMappingEnabled ??= _positionMappingEnabledDefault;

        // A blank shortcut or one that TryCreate rejects both disable activation and clear the
        // text; a valid one is rewritten to its canonical DisplayText.
        if (string.IsNullOrWhiteSpace(state.QuickCommandActivationShortcut))
        {
            state.QuickCommandActivationEnabled = false;
            state.QuickCommandActivationShortcut = string.Empty;
        }
        else if (KeyboardNavigation.QuickCommandActivationGesture.TryCreate(
                     state.QuickCommandActivationShortcut,
                     out var shortcut,
                     out _))
        {
            state.QuickCommandActivationShortcut = shortcut.DisplayText;
        }
        else
        {
            state.QuickCommandActivationEnabled = false;
            state.QuickCommandActivationShortcut = string.Empty;
        }

        // Undefined enum values, for example numbers with no matching member, are replaced with
        // catalog defaults.
        if (!Enum.IsDefined(typeof(CommandViewMode), state.CommandViewMode))
        {
            state.CommandViewMode = _defaults.CommandViewMode;
        }
        if (!Enum.IsDefined(typeof(CommandViewMode), state.QuickCommandViewMode))
        {
            state.QuickCommandViewMode = _defaults.QuickCommandViewMode;
        }
        if (!Enum.IsDefined(typeof(CommandSpacingDensity), state.SpacingDensity))
        {
            state.SpacingDensity = _defaults.SpacingDensity;
        }

        state.Categories ??= new Dictionary<string, OperateWizardCategoryNavigationState>(StringComparer.Ordinal);
        // The keys are copied with ToList because the dictionary cannot be changed while it is
        // being enumerated.
        foreach (var removedCategoryId in state.Categories.Keys.Where(key => !_categories.ContainsKey(key)).ToList())
        {
            state.Categories.Remove(removedCategoryId);
        }

        foreach (var pair in _categories)
        {
            var categoryId = pair.Key;
            var categoryModel = pair.Value;
            // GetOrCreateCategory also replaces null lists and a null Usage left by
            // deserialization, so the DistinctKnown calls below always get an instance.
            var category = GetOrCreateCategory(state, categoryId);
            var knownGroups = new HashSet<string>(
                categoryModel.Groups.Select(group => group.GroupId).Where(id => !string.IsNullOrWhiteSpace(id)),
                StringComparer.Ordinal);
            // Command ids compare case-insensitively and group ids ordinally; DistinctKnown takes
            // its duplicate check from this set, so favorites "Cmd" and "cmd" keep only the first.
            var commandIds = new HashSet<string>(categoryModel.CommandsById.Keys, StringComparer.OrdinalIgnoreCase);

            category.PinnedGroupIds = DistinctKnown(category.PinnedGroupIds, knownGroups);
            category.ExpandedGroupIds = DistinctKnown(category.ExpandedGroupIds, knownGroups);
            // Favorites are capped at QuickAccessLimit by keeping the earliest entries in list
            // order.
            category.FavoriteCommandIds = DistinctKnown(category.FavoriteCommandIds, commandIds, _defaults.QuickAccessLimit);
            // Usage for commands that are no longer in the catalog is removed here, separately
            // from the retention pruning.
            foreach (var removedCommandId in category.Usage.Keys.Where(key => !commandIds.Contains(key)).ToList())
            {
                category.Usage.Remove(removedCommandId);
            }
        }

        var allowedQuickSections = new HashSet<string>(AllowedQuickSectionIds, StringComparer.Ordinal);
        state.ExpandedQuickSections = (state.ExpandedQuickSections ?? [])
            .Where(allowedQuickSections.Contains)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        state.VisibleQuickSections = (state.VisibleQuickSections ?? [])
            .Where(allowedQuickSections.Contains)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // Only the last visible expanded section stays expanded. Example: visible [favorites,
        // recent] and expanded [favorites, recent, frequent] give [recent, frequent], because the
        // hidden section is left alone.
        if (state.QuickAutoCollapseSections)
        {
            var visibleExpanded = state.ExpandedQuickSections.Where(state.VisibleQuickSections.Contains).ToList();
            if (visibleExpanded.Count > 1)
            {
                var keep = visibleExpanded[visibleExpanded.Count - 1];
                state.ExpandedQuickSections.RemoveAll(
                    section => state.VisibleQuickSections.Contains(section) &&
                               !string.Equals(section, keep, StringComparison.Ordinal));
            }
        }
    }

    private void PruneUsage(OperateWizardUserNavigationState state, DateTime todayUtc)
    {
        // The subtraction uses Days - 1 so that today counts as one of the retained days.
        var firstRetainedDate = todayUtc.AddDays(-(_defaults.UsageRetentionDays - 1));
        foreach (var category in state.Categories.Values)
        {
            foreach (var usage in category.Usage.Values)
            {
                // Keys that do not parse exactly as yyyy-MM-dd with the invariant culture are
                // removed along with expired ones.
                foreach (var day in usage.DailyCounts.Keys.Where(day =>
                             !DateTime.TryParseExact(
                                 day,
                                 "yyyy-MM-dd",
                                 CultureInfo.InvariantCulture,
                                 DateTimeStyles.AssumeUniversal,
                                 out var parsed) ||
                             parsed.Date < firstRetainedDate).ToList())
                {
                    usage.DailyCounts.Remove(day);
                }
            }

            // A command left with no daily counts is removed entirely, including its LastUsedUtc.
            foreach (var removedCommand in category.Usage.Where(pair => pair.Value.DailyCounts.Count == 0)
                         .Select(pair => pair.Key).ToList())
            {
                category.Usage.Remove(removedCommand);
            }
        }
    }

    /// <summary>
    /// This is shared by Sanitize and RecordUsage; unlike GetCategory, it works on any state object
    /// and repairs null members.
    /// </summary>
    private static OperateWizardCategoryNavigationState GetOrCreateCategory(
        OperateWizardUserNavigationState state,
        string categoryId)
    {
        if (!state.Categories.TryGetValue(categoryId, out var category))
        {
            category = new OperateWizardCategoryNavigationState();
            state.Categories[categoryId] = category;
        }
        category.PinnedGroupIds ??= [];
        category.ExpandedGroupIds ??= [];
        category.FavoriteCommandIds ??= [];
        category.Usage ??= new Dictionary<string, OperateWizardCommandUsageState>(StringComparer.OrdinalIgnoreCase);
        return category;
    }

    /// <summary>
    /// DistinctKnown keeps source order and first occurrences, counts only kept items against
    /// maximum, and uses the comparer of known when known is a HashSet, otherwise ordinal.
    /// </summary>
    private static List<string> DistinctKnown(IEnumerable<string>? source, ISet<string> known, int maximum = int.MaxValue)
    {
        var result = new List<string>();
        var comparer = known as HashSet<string>;
        var seen = new HashSet<string>(comparer?.Comparer ?? StringComparer.Ordinal);
        foreach (var id in source ?? Enumerable.Empty<string>())
        {
            if (result.Count >= maximum)
            {
                break;
            }
            if (known.Contains(id) && seen.Add(id))
            {
                result.Add(id);
            }
        }
        return result;
    }

    /// <summary>
    /// Clone reads every collection without null checks, so the source must already be sanitized or
    /// built with its initialisers. It rebuilds Categories as ordinal and each Usage as
    /// case-insensitive whatever comparer the source used.
    /// </summary>
    private static OperateWizardUserNavigationState Clone(OperateWizardUserNavigationState source)
    {
        var clone = new OperateWizardUserNavigationState
        {
            SchemaVersion = source.SchemaVersion,
            CommandViewMode = source.CommandViewMode,
            AutoCollapseUnpinnedGroups = source.AutoCollapseUnpinnedGroups,
            PositionMappingEnabled = source.PositionMappingEnabled,
            QuickCommandActivationEnabled = source.QuickCommandActivationEnabled,
            QuickCommandActivationShortcut = source.QuickCommandActivationShortcut,
            QuickCommandViewMode = source.QuickCommandViewMode,
            QuickAutoCollapseSections = source.QuickAutoCollapseSections,
            ShowQuickToolbar = source.ShowQuickToolbar,
            ShowGroupToolbar = source.ShowGroupToolbar,
            ShowGroupToolbarTitleBar = source.ShowGroupToolbarTitleBar,
            RememberGroupToolbarLayout = source.RememberGroupToolbarLayout,
            RestoreOpenGroupToolbars = source.RestoreOpenGroupToolbars,
            AvoidGroupToolbarOverlapOnDrawingAreaChange = source.AvoidGroupToolbarOverlapOnDrawingAreaChange,
            SpacingDensity = source.SpacingDensity,
            ExpandedQuickSections = [.. source.ExpandedQuickSections],
            VisibleQuickSections = [.. source.VisibleQuickSections],
            Categories = new Dictionary<string, OperateWizardCategoryNavigationState>(StringComparer.Ordinal)
        };
        // Each category's lists and usage dictionaries are copied as new instances, so changes to
        // the clone never reach the source.
        foreach (var categoryPair in source.Categories)
        {
            var category = categoryPair.Value;
            var clonedCategory = new OperateWizardCategoryNavigationState
            {
                PinnedGroupIds = [.. category.PinnedGroupIds],
                ExpandedGroupIds = [.. category.ExpandedGroupIds],
                FavoriteCommandIds = [.. category.FavoriteCommandIds],
                Usage = new Dictionary<string, OperateWizardCommandUsageState>(StringComparer.OrdinalIgnoreCase)
            };
            foreach (var usagePair in category.Usage)
            {
                var usage = usagePair.Value;
                clonedCategory.Usage[usagePair.Key] = new OperateWizardCommandUsageState
                {
                    LastUsedUtc = usage.LastUsedUtc,
                    DailyCounts = new Dictionary<string, int>(usage.DailyCounts, StringComparer.Ordinal)
                };
            }
            clone.Categories[categoryPair.Key] = clonedCategory;
        }
        return clone;
    }
}
