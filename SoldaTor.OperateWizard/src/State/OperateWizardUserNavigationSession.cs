/*
 * Keeps the operate wizard's navigation state for one CAD process. The constructor loads it once
 * from the user-scope settings section, checks its schema and repairs it against the catalog, and
 * falls back to defaults if that fails. Explicit edits go through TryUpdate, which runs only when
 * loading left no warning; it saves either by a read-modify-write on an atomic store or by saving
 * a changed clone of State. RecordUsage always updates State in memory first and then tries to
 * persist. On an atomic store, a failed usage record is queued and replayed by the next successful
 * atomic update.
 */
using Alrato.Core.FsSettings;
using SoldaTor.OperateWizard.Configuration;
using SoldaTor.OperateWizard.KeyboardNavigation;
using SoldaTor.OperateWizard.Models;
using System.IO;
using System.Text.Json;

namespace SoldaTor.OperateWizard.State;

/// <summary>
/// 维护本次 CAD 进程内的导航状态。设置文件损坏时导航使用默认值且不自动覆盖损坏文件。
/// </summary>
public sealed class OperateWizardUserNavigationSession
{
    /// <summary>
    /// Scoped 设置文件中的导航状态节。
    /// </summary>
    public const string SectionKey = "operateWizard.userNavigation";

    /// <summary>
    /// Section IDs are compared ordinally, so case matters. Only the default visible sections are
    /// filtered with this set; Sanitize builds its own set with the same three IDs.
    /// </summary>
    private static readonly HashSet<string> AllowedQuickSectionIds = new(
        new[] { "favorites", "recent", "frequent" },
        StringComparer.Ordinal);

    /// <summary>
    /// A usage record whose atomic save failed. ObservedClear is the category's UsageClearedUtc
    /// seen at that attempt. UpdateEntered tells whether the store ran the update callback for it.
    /// MergePendingUsage reads both to decide whether to replay the record.
    /// </summary>
    private readonly struct PendingUsage
    {
        public PendingUsage(
            string categoryId,
            string commandId,
            DateTime usedUtc,
            DateTime? observedClear,
            bool updateEntered)
        {
            CategoryId = categoryId;
            CommandId = commandId;
            UsedUtc = usedUtc;
            ObservedClear = observedClear;
            UpdateEntered = updateEntered;
        }

        public string CategoryId { get; }
        public string CommandId { get; }
        public DateTime UsedUtc { get; }
        public DateTime? ObservedClear { get; }
        public bool UpdateEntered { get; }
    }

    /// <summary>
    /// Thrown inside an update callback to abort the save with a user-facing message. TryUpdate
    /// catches it either directly or as the inner exception of ScopedSettingsPersistenceException,
    /// and returns the message without logging.
    /// </summary>
    private sealed class NavigationUpdateRejectedException : Exception
    {
        public NavigationUpdateRejectedException(string message) : base(message)
        {
        }
    }

    private readonly IScopedSettingsStore _settingsStore;
    private readonly OperateWizardLayoutDefaults _defaults;
    /// <summary>
    /// These catalog defaults are copied once so that CreateDefaultState and Sanitize use the same
    /// values for the whole session.
    /// </summary>
    private readonly bool _positionMappingEnabledDefault;
    private readonly bool _showGroupToolbarTitleBarDefault;
    private readonly bool _rememberGroupToolbarLayoutDefault;
    private readonly bool _restoreOpenGroupToolbarsDefault;
    private readonly bool _avoidGroupToolbarOverlapOnDrawingAreaChangeDefault;
    /// <summary>
    /// Keyed by CategoryId with ordinal comparison, and categories with blank IDs are skipped. A
    /// duplicate ID makes ToDictionary throw from the constructor, because this runs before the try
    /// block.
    /// </summary>
    private readonly IReadOnlyDictionary<string, CategoryModel> _categories;
    /// <summary>
    /// Filled only on atomic stores, and cleared after each successful atomic save.
    /// </summary>
    private readonly List<PendingUsage> _pendingUsage = new();

    /// <summary>
    /// 初始化一个按进程启动的导航会话。
    /// </summary>
    public OperateWizardUserNavigationSession(
        IScopedSettingsStore settingsStore,
        OperateWizardCatalog catalog)
    {
        _settingsStore = settingsStore ?? throw new ArgumentNullException(nameof(settingsStore));
        if (catalog == null) throw new ArgumentNullException(nameof(catalog));
        _defaults = catalog.Defaults;
        _positionMappingEnabledDefault = catalog.KeyboardNavigation.PositionMappingEnabledByDefault;
        _showGroupToolbarTitleBarDefault = catalog.GroupToolbarOptions.ShowTitleBar;
        _rememberGroupToolbarLayoutDefault = catalog.GroupToolbarOptions.RememberLayout;
        _restoreOpenGroupToolbarsDefault = catalog.GroupToolbarOptions.RestoreOpenToolbars;
        _avoidGroupToolbarOverlapOnDrawingAreaChangeDefault =
            catalog.GroupToolbarOptions.AvoidOverlapOnDrawingAreaChange;
        _categories = catalog.Categories
            .Where(category => !string.IsNullOrWhiteSpace(category.CategoryId))
            .ToDictionary(category => category.CategoryId, StringComparer.Ordinal);
        // Defaults are assigned first, so a missing section (null from LoadSection) still leaves a
        // complete state that includes every catalog category.
        State = CreateDefaultState();

        try
        {
            var savedState = _settingsStore.LoadSection<OperateWizardUserNavigationState>(
                SettingsScope.User, SectionKey);
            if (savedState != null)
            {
                // Any version other than 1 throws and is handled by the catch below, which falls
                // back to defaults.
                ValidateSchema(savedState);
                State = savedState;
            }

            // Sanitize returns true only for usage entries that are null or have null DailyCounts;
            // all other repairs are silent. A non-null LoadWarning blocks every save for the rest
            // of the session, because TryUpdate and RecordUsage both check it.
            if (Sanitize(State))
                LoadWarning = "导航设置包含损坏的命令使用记录。本次已跳过受影响的记录，暂停保存导航设置。" +
                              "原数据已保留，请修复设置后重启 CAD。";
        }
        catch (Exception ex)
        {
            // Any failure while loading, validating or sanitizing ends up here. The partly
            // processed state is discarded and replaced with fresh defaults.
            LoadWarning = "导航设置读取失败，本次使用默认值且不保存导航设置。" +
                          "原数据已保留，请修复设置后重启 CAD：" + ex.Message;
            Serilog.Log.Error(ex, "读取操作向导用户导航设置失败");
            State = CreateDefaultState();
        }
    }

    /// <summary>
    /// 当前进程内导航状态。
    /// </summary>
    public OperateWizardUserNavigationState State { get; private set; }

    /// <summary>
    /// 启动读取设置时遇到的非致命问题。
    /// </summary>
    public string? LoadWarning { get; }

    /// <summary>
    /// Selects the read-modify-write path in RecordUsage and SaveUpdatedState.
    /// </summary>
    internal bool UsesAtomicStore => _settingsStore is IAtomicScopedSettingsStore;

    /// <summary>
    /// 取得指定分类的可变状态；启动读取时已定义该分类。
    /// </summary>
    public OperateWizardCategoryNavigationState GetCategory(string categoryId)
    {
        // The live State is changed directly and nothing is saved. Sanitize has already created
        // every catalog category, so only unknown IDs get a new entry here, and the next Sanitize
        // removes such entries.
        if (!State.Categories.TryGetValue(categoryId, out var category))
        {
            category = new OperateWizardCategoryNavigationState();
            State.Categories[categoryId] = category;
        }

        return category;
    }

    /// <summary>
    /// 内存态不支持持久化时拒绝显式操作，避免 UI 显示持久化成功。
    /// </summary>
    public bool TryUpdate(Action<OperateWizardUserNavigationState> update, out string? errorMessage)
    {
        if (update == null) throw new ArgumentNullException(nameof(update));
        // Nothing is attempted: the delegate never runs and State stays unchanged.
        if (LoadWarning != null)
        {
            errorMessage = LoadWarning;
            return false;
        }
        try
        {
            // State is replaced only after the save returns. On any exception it keeps its
            // previous value, which is the rollback named in the error message. On the non-atomic
            // path, update works on a clone of State, never on State itself.
            State = SaveUpdatedState(update);
            errorMessage = null;
            return true;
        }
        catch (ScopedSettingsPersistenceException ex) when (
            ex.InnerException is NavigationUpdateRejectedException)
        {
            // The rejection arrived wrapped by the store, as happens when it was thrown inside the
            // atomic UpdateSection callback.
            errorMessage = ex.InnerException.Message;
            return false;
        }
        catch (NavigationUpdateRejectedException ex)
        {
            // The rejection arrived unwrapped, as on the non-atomic path, where update runs
            // outside the store.
            errorMessage = ex.Message;
            return false;
        }
        catch (Exception ex)
        {
            // Other failures are logged and reported through GetSaveError, which unwraps timeout
            // and data errors.
            errorMessage = "导航设置保存失败，操作已回滚：" + GetSaveError(ex);
            Serilog.Log.Error(ex, "保存操作向导用户导航设置失败，显式操作已回滚");
            return false;
        }
    }

    /// <summary>
    /// categoryId must be a catalog category; after Sanitize, every catalog category exists in the
    /// state. Command IDs are matched case-insensitively both when checking and when removing.
    /// </summary>
    internal bool TrySetFavorite(
        string categoryId,
        string commandId,
        bool isFavorite,
        out string? error)
    {
        return TryUpdateValidated(state =>
        {
            var favorites = state.Categories[categoryId].FavoriteCommandIds;
            if (!isFavorite)
            {
                // Removing is idempotent and drops every case variant of the ID. The save still
                // runs even when nothing matched.
                favorites.RemoveAll(id => string.Equals(
                    id, commandId, StringComparison.OrdinalIgnoreCase));
                return null;
            }
            // Adding an ID that is already present returns null, so the call succeeds and the
            // unchanged state is still saved.
            if (favorites.Contains(commandId, StringComparer.OrdinalIgnoreCase)) return null;
            // For example, with QuickAccessLimit 8 and 8 favorites, a ninth add returns this
            // message and the save is aborted. Sanitize also truncates favorites to the limit.
            if (favorites.Count >= _defaults.QuickAccessLimit)
            {
                return $"快捷入口最多固定 {_defaults.QuickAccessLimit} 项；本次未添加。";
            }
            favorites.Add(commandId);
            return null;
        }, out error);
    }

    /// <summary>
    /// A non-null message returned by update becomes a NavigationUpdateRejectedException. That
    /// aborts the save before anything is written and surfaces through TryUpdate as the error.
    /// </summary>
    internal bool TryUpdateValidated(
        Func<OperateWizardUserNavigationState, string?> update,
        out string? error)
    {
        return TryUpdate(state =>
        {
            var message = update(state);
            if (message != null) throw new NavigationUpdateRejectedException(message);
        }, out error);
    }

    /// <summary>
    /// 记录已提交命令的使用次数。保存失败会通过警告返回，调用方不得取消已提交的命令。
    /// </summary>
    public bool RecordUsage(string categoryId, string commandId, DateTime usedUtc, out string? warning)
    {
        // The work is done on a clone. The command has already run, so State takes the increment
        // even when persistence is disabled or later fails.
        var candidate = Clone(State);
        IncrementUsage(candidate, categoryId, commandId, usedUtc);
        // Days older than the retention window, counted back from the usage day, are dropped.
        PruneUsage(candidate, usedUtc.Date);
        Sanitize(candidate);
        State = candidate;
        if (LoadWarning != null)
        {
            warning = "命令已提交，但使用记录仅保留在本次会话。" + LoadWarning;
            return false;
        }

        // The clear time seen in memory serves as a fallback; the atomic callback overwrites it
        // with the stored value if it runs.
        var observedClear = candidate.Categories.TryGetValue(categoryId, out var candidateCategory)
            ? candidateCategory.UsageClearedUtc
            : null;
        var updateEntered = false;
        try
        {
            // The increment is re-applied to the store's latest section rather than saving the
            // candidate, so stored changes made since loading are kept. The result, which also
            // includes merged pending records, becomes State.
            if (UsesAtomicStore)
            {
                State = SaveUpdatedState(latest =>
                {
                    observedClear = GetOrCreateCategory(latest, categoryId).UsageClearedUtc;
                    updateEntered = true;
                    IncrementUsage(latest, categoryId, commandId, usedUtc);
                    PruneUsage(latest, usedUtc.Date);
                });
            }
            else
            {
                // The whole candidate overwrites the stored section. If this fails, the increment
                // stays in State, and the next non-atomic save clones State and writes it.
                _settingsStore.SaveSection(
                    SettingsScope.User, SectionKey, candidate);
            }
            warning = null;
            return true;
        }
        catch (Exception ex)
        {
            if (UsesAtomicStore)
            {
                // Only atomic stores queue the failed record for replay.
                _pendingUsage.Add(new PendingUsage(
                    categoryId, commandId, usedUtc, observedClear, updateEntered));
                // With UsageRetentionDays 7 and a usage on day D, the cutoff is D-6, so queued
                // records from D-7 or earlier are discarded.
                var cutoff = FirstRetainedDay(usedUtc.Date);
                _pendingUsage.RemoveAll(entry => entry.UsedUtc.Date < cutoff);
            }
            warning = "命令已提交，但使用记录保存失败：" + GetSaveError(ex);
            Serilog.Log.Warning(ex, "命令已提交，保存操作向导使用记录失败");
            return false;
        }
    }

    /// <summary>
    /// LastUsedUtc only moves forward, and SpecifyKind marks it as UTC without converting it. The
    /// day key uses the invariant "yyyy-MM-dd" format, which PruneUsage parses.
    /// </summary>
    private static void IncrementUsage(
        OperateWizardUserNavigationState state,
        string categoryId,
        string commandId,
        DateTime usedUtc)
    {
        var category = GetOrCreateCategory(state, categoryId);
        if (!category.Usage.TryGetValue(commandId, out var commandUsage))
        {
            commandUsage = new OperateWizardCommandUsageState();
            category.Usage[commandId] = commandUsage;
        }
        if (commandUsage.LastUsedUtc < usedUtc)
            commandUsage.LastUsedUtc = DateTime.SpecifyKind(usedUtc, DateTimeKind.Utc);
        var day = usedUtc.ToUniversalTime().ToString("yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture);
        commandUsage.DailyCounts.TryGetValue(day, out var dailyCount);
        // The count saturates at int.MaxValue instead of overflowing.
        commandUsage.DailyCounts[day] = dailyCount == int.MaxValue ? int.MaxValue : dailyCount + 1;
    }

    private OperateWizardUserNavigationState SaveUpdatedState(
        Action<OperateWizardUserNavigationState> update)
    {
        if (_settingsStore is IAtomicScopedSettingsStore atomicStore)
        {
            var saved = atomicStore.UpdateSection<OperateWizardUserNavigationState>(
                SettingsScope.User,
                SectionKey,
                latest =>
                {
                    // A missing stored section starts from defaults, which include every catalog
                    // category.
                    var candidate = latest ?? CreateDefaultState();
                    ValidateSchema(candidate);
                    // Corrupt stored usage aborts the save with InvalidDataException rather than
                    // dropping records; GetSaveError shows its message.
                    if (Sanitize(candidate))
                        throw new InvalidDataException("导航设置包含损坏的命令使用记录，请修复设置后重启 CAD。");
                    // Pending records are replayed before the caller's update, so the saved
                    // section contains both.
                    MergePendingUsage(candidate);
                    update(candidate);
                    // Normalizes whatever update changed, for example trimming favorites to the
                    // limit. The return value is ignored.
                    Sanitize(candidate);
                    return candidate;
                });
            // Cleared only after UpdateSection has returned successfully, so a failed save keeps
            // the queue for the next attempt.
            _pendingUsage.Clear();
            return saved;
        }

        // Non-atomic path: the update is applied to a copy of the in-memory state, which is then
        // written as a whole.
        var updated = Clone(State);
        update(updated);
        Sanitize(updated);
        _settingsStore.SaveSection(SettingsScope.User, SectionKey, updated);
        return updated;
    }

    /// <summary>
    /// A pending record is skipped only when the stored category has a clear time that differs from
    /// the one the record observed, and either its callback had already run or it was used at or
    /// before that clear. Example: observed null, used at 10:00, stored clear at 10:05,
    /// UpdateEntered false: skipped. With a stored clear at 09:00 it is counted.
    /// </summary>
    private void MergePendingUsage(OperateWizardUserNavigationState latest)
    {
        foreach (var pending in _pendingUsage)
        {
            var latestClear = GetOrCreateCategory(latest, pending.CategoryId).UsageClearedUtc;
            if (latestClear.HasValue &&
                latestClear.Value != pending.ObservedClear &&
                (pending.UpdateEntered || pending.UsedUtc <= latestClear.Value))
            {
                continue;
            }
            IncrementUsage(latest, pending.CategoryId, pending.CommandId, pending.UsedUtc);
        }
    }

    /// <summary>
    /// Negative counts are clamped to 0 and the sum is computed as a long, then capped. For
    /// example, 2,000,000,000 + 500,000,000 becomes int.MaxValue.
    /// </summary>
    private static void MergeUsage(
        OperateWizardCommandUsageState target,
        OperateWizardCommandUsageState source)
    {
        if (target.LastUsedUtc < source.LastUsedUtc)
            target.LastUsedUtc = source.LastUsedUtc;
        foreach (var count in source.DailyCounts)
        {
            target.DailyCounts.TryGetValue(count.Key, out var existing);
            target.DailyCounts[count.Key] = (int)Math.Min(
                int.MaxValue, (long)Math.Max(0, existing) + Math.Max(0, count.Value));
        }
    }

    /// <summary>
    /// Only SchemaVersion 1 is accepted; Sanitize then sets the version to 1.
    /// </summary>
    private static void ValidateSchema(OperateWizardUserNavigationState state)
    {
        if (state.SchemaVersion != 1)
            throw new InvalidDataException($"不支持的导航设置版本：{state.SchemaVersion}。");
    }

    /// <summary>
    /// For timeout and data errors wrapped by the store, the inner message is shown; otherwise the
    /// outer exception's message is used.
    /// </summary>
    private static string GetSaveError(Exception exception)
    {
        return exception is ScopedSettingsPersistenceException { InnerException:
            TimeoutException or InvalidDataException } persistence
            ? persistence.InnerException!.Message
            : exception.Message;
    }

    /// <summary>
    /// 导出或迁移时使用；该函数不会写入设置文件。
    /// </summary>
    public string ExportStateJson()
    {
        // Serializes the current in-memory State, including usage recorded only in this session,
        // using default naming with indentation.
        return JsonSerializer.Serialize(State, new JsonSerializerOptions { WriteIndented = true });
    }

    private OperateWizardUserNavigationState CreateDefaultState()
    {
        // ExpandedQuickSections starts as just "favorites" when FavoriteSectionExpanded is set,
        // and otherwise empty.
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
            AvoidGroupToolbarOverlapOnDrawingAreaChange =
                _avoidGroupToolbarOverlapOnDrawingAreaChangeDefault,
            SpacingDensity = _defaults.SpacingDensity,
            ExpandedQuickSections = _defaults.FavoriteSectionExpanded
                ? new List<string> { "favorites" }
                : new List<string>(),
            VisibleQuickSections = CreateDefaultVisibleQuickSections()
        };
        // Each catalog category gets an empty entry, so TrySetFavorite can index it.
        foreach (var categoryId in _categories.Keys)
            state.Categories[categoryId] = new OperateWizardCategoryNavigationState();
        return state;
    }

    private List<string> CreateDefaultVisibleQuickSections()
    {
        // A null default becomes an empty list; unknown IDs and duplicates are removed and the
        // original order is kept.
        return (_defaults.DefaultVisibleQuickSections ?? new List<string>())
            .Where(AllowedQuickSectionIds.Contains)
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Repairs state in place against the catalog and defaults. It returns true only when corrupt
    /// usage entries were skipped.
    /// </summary>
    private bool Sanitize(OperateWizardUserNavigationState state)
    {
        var hasCorruptUsage = false;
        state.SchemaVersion = 1;
        if (!state.PositionMappingEnabled.HasValue)
            state.PositionMappingEnabled = _positionMappingEnabledDefault;
        // A blank shortcut or one that cannot be parsed disables activation and clears the text. A
        // valid shortcut is rewritten to its canonical DisplayText, and the enabled flag is left
        // as it was.
        if (string.IsNullOrWhiteSpace(state.QuickCommandActivationShortcut))
        {
            state.QuickCommandActivationEnabled = false;
            state.QuickCommandActivationShortcut = string.Empty;
        }
        else if (!QuickCommandActivationGesture.TryCreate(
                     state.QuickCommandActivationShortcut,
                     out var activationGesture,
                     out _))
        {
            state.QuickCommandActivationEnabled = false;
            state.QuickCommandActivationShortcut = string.Empty;
        }
        else
        {
            state.QuickCommandActivationShortcut = activationGesture.DisplayText;
        }
        // Enum values that came from the file but are undefined fall back to the catalog defaults.
        if (!Enum.IsDefined(typeof(CommandViewMode), state.CommandViewMode))
            state.CommandViewMode = _defaults.CommandViewMode;
        if (!Enum.IsDefined(typeof(CommandViewMode), state.QuickCommandViewMode))
            state.QuickCommandViewMode = _defaults.QuickCommandViewMode;
        if (!Enum.IsDefined(typeof(CommandSpacingDensity), state.SpacingDensity))
            state.SpacingDensity = _defaults.SpacingDensity;
        state.Categories ??= new Dictionary<string, OperateWizardCategoryNavigationState>(
            StringComparer.Ordinal);

        // ToList takes a snapshot so categories can be removed while iterating. Categories missing
        // from the catalog are dropped.
        foreach (var obsolete in state.Categories.Keys
                     .Where(key => !_categories.ContainsKey(key))
                     .ToList())
        {
            state.Categories.Remove(obsolete);
        }

        foreach (var categoryPair in _categories)
        {
            var categoryId = categoryPair.Key;
            var category = categoryPair.Value;
            // Replaces null lists and usage maps before they are filtered below.
            var categoryState = GetOrCreateCategory(state, categoryId);
            // Group IDs are matched ordinally and command IDs case-insensitively; DistinctKnown
            // reuses each set's comparer.
            var validGroupIds = new HashSet<string>(
                category.Groups.Select(group => group.GroupId).Where(id => !string.IsNullOrWhiteSpace(id)),
                StringComparer.Ordinal);
            var validCommandIds = new HashSet<string>(category.CommandsById.Keys, StringComparer.OrdinalIgnoreCase);
            categoryState.PinnedGroupIds = DistinctKnown(categoryState.PinnedGroupIds, validGroupIds);
            categoryState.ExpandedGroupIds = DistinctKnown(categoryState.ExpandedGroupIds, validGroupIds);
            // Only the first QuickAccessLimit known favorites are kept, in their stored order.
            categoryState.FavoriteCommandIds = DistinctKnown(
                categoryState.FavoriteCommandIds, validCommandIds, _defaults.QuickAccessLimit);
            var normalizedUsage = new Dictionary<string, OperateWizardCommandUsageState>(
                StringComparer.OrdinalIgnoreCase);
            foreach (var usage in categoryState.Usage)
            {
                // An entry whose key CommandsById does not resolve is dropped without setting the
                // corruption flag.
                if (!category.CommandsById.TryGetValue(usage.Key, out var button)) continue;
                if (usage.Value == null || usage.Value.DailyCounts == null)
                {
                    hasCorruptUsage = true;
                    Serilog.Log.Warning("已跳过损坏的操作向导命令使用记录 CategoryId={CategoryId} CommandId={CommandId}",
                        categoryId, usage.Key);
                    continue;
                }
                // Entries are re-keyed by the button's CommandId in a case-insensitive map, so
                // keys that resolve to the same command have their counts merged instead of one
                // replacing the other.
                if (normalizedUsage.TryGetValue(button.CommandId, out var existing))
                    MergeUsage(existing, usage.Value);
                else
                    normalizedUsage.Add(button.CommandId, usage.Value);
            }
            categoryState.Usage = normalizedUsage;
        }

        // The same three IDs as AllowedQuickSectionIds.
        var allowedTypes = new HashSet<string>(new[] { "favorites", "recent", "frequent" }, StringComparer.Ordinal);
        state.ExpandedQuickSections = (state.ExpandedQuickSections ?? new List<string>())
            .Where(allowedTypes.Contains)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        state.VisibleQuickSections = (state.VisibleQuickSections ?? new List<string>())
            .Where(allowedTypes.Contains)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // Auto-collapse keeps only the last visible expanded section; expanded sections that are
        // hidden are left alone. Example: expanded [favorites, recent, frequent] with visible
        // [favorites, recent] gives [recent, frequent].
        if (state.QuickAutoCollapseSections)
        {
            var visibleExpanded = state.ExpandedQuickSections.Where(state.VisibleQuickSections.Contains).ToList();
            if (visibleExpanded.Count > 1)
            {
                var keep = visibleExpanded[^1];
                state.ExpandedQuickSections.RemoveAll(section =>
                    state.VisibleQuickSections.Contains(section) &&
                    !string.Equals(section, keep, StringComparison.Ordinal));
            }
        }

        return hasCorruptUsage;
    }

    /// <summary>
    /// Removes day keys that cannot be parsed or fall before the window, then removes commands left
    /// with no days.
    /// </summary>
    private void PruneUsage(OperateWizardUserNavigationState state, DateTime todayUtc)
    {
        var firstRetainedDate = FirstRetainedDay(todayUtc);
        foreach (var category in state.Categories.Values)
        {
            foreach (var usage in category.Usage.Values)
            {
                foreach (var day in usage.DailyCounts.Keys
                             .Where(day => !DateTime.TryParseExact(
                                               day,
                                               "yyyy-MM-dd",
                                               System.Globalization.CultureInfo.InvariantCulture,
                                               System.Globalization.DateTimeStyles.AssumeUniversal,
                                               out var date)
                                           || date.Date < firstRetainedDate)
                             .ToList())
                {
                    usage.DailyCounts.Remove(day);
                }
            }
            foreach (var commandId in category.Usage
                         .Where(pair => pair.Value.DailyCounts.Count == 0)
                         .Select(pair => pair.Key)
                         .ToList())
            {
                category.Usage.Remove(commandId);
            }
        }
    }

    private DateTime FirstRetainedDay(DateTime todayUtc)
    {
        // The window includes today. With UsageRetentionDays 30, the first retained day is today
        // minus 29 days.
        return todayUtc.AddDays(-(_defaults.UsageRetentionDays - 1));
    }

    /// <summary>
    /// Creates a missing category and also replaces null collections in an existing one, so callers
    /// can use them directly.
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
        category.PinnedGroupIds ??= new List<string>();
        category.ExpandedGroupIds ??= new List<string>();
        category.FavoriteCommandIds ??= new List<string>();
        category.Usage ??= new Dictionary<string, OperateWizardCommandUsageState>(StringComparer.OrdinalIgnoreCase);
        return category;
    }

    private static List<string> DistinctKnown(
        IEnumerable<string> source,
        ISet<string> known,
        int maximum = int.MaxValue)
    {
        var result = new List<string>();
        // When known is a HashSet, duplicates are detected with the same comparer as membership,
        // and the first occurrence's casing is kept.
        var seen = new HashSet<string>(known is HashSet<string> h ? h.Comparer : StringComparer.Ordinal);
        foreach (var value in source ?? Enumerable.Empty<string>())
        {
            // The limit counts only the values kept, not the values scanned.
            if (result.Count >= maximum) break;
            if (known.Contains(value) && seen.Add(value)) result.Add(value);
        }
        return result;
    }

    /// <summary>
    /// A deep copy, so changes to the candidate never reach State until it is assigned. It expects
    /// sanitized input with non-null collections.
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
            ShowMainTasks = source.ShowMainTasks,
            ShowQuickToolbar = source.ShowQuickToolbar,
            ShowGroupToolbar = source.ShowGroupToolbar,
            ShowGroupToolbarTitleBar = source.ShowGroupToolbarTitleBar,
            RememberGroupToolbarLayout = source.RememberGroupToolbarLayout,
            RestoreOpenGroupToolbars = source.RestoreOpenGroupToolbars,
            AvoidGroupToolbarOverlapOnDrawingAreaChange =
                source.AvoidGroupToolbarOverlapOnDrawingAreaChange,
            SpacingDensity = source.SpacingDensity,
            ExpandedQuickSections = new List<string>(source.ExpandedQuickSections),
            VisibleQuickSections = new List<string>(source.VisibleQuickSections),
            Categories = new Dictionary<string, OperateWizardCategoryNavigationState>(StringComparer.Ordinal)
        };
        foreach (var categoryPair in source.Categories)
        {
            var target = new OperateWizardCategoryNavigationState
            {
                PinnedGroupIds = new List<string>(categoryPair.Value.PinnedGroupIds),
                ExpandedGroupIds = new List<string>(categoryPair.Value.ExpandedGroupIds),
                FavoriteCommandIds = new List<string>(categoryPair.Value.FavoriteCommandIds),
                UsageClearedUtc = categoryPair.Value.UsageClearedUtc,
                Usage = new Dictionary<string, OperateWizardCommandUsageState>(StringComparer.OrdinalIgnoreCase)
            };
            foreach (var usage in categoryPair.Value.Usage)
            {
                target.Usage[usage.Key] = new OperateWizardCommandUsageState
                {
                    LastUsedUtc = usage.Value.LastUsedUtc,
                    DailyCounts = new Dictionary<string, int>(usage.Value.DailyCounts, StringComparer.Ordinal)
                };
            }
            clone.Categories[categoryPair.Key] = target;
        }
        return clone;
    }
}
