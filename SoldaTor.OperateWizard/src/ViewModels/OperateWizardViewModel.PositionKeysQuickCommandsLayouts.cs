/*
 * Handles four features of the wizard view-model. Position keys enter a group and then run one of
 * its commands. A shortcut that opens quick commands is saved in navigation state after checks for
 * host support, valid syntax and clashes with command shortcuts. Quick commands can be searched or
 * suggested within the current category. Floating group-toolbar layout profiles are managed
 * through _groupToolbarHost. Status text is rebuilt from _navigation, _currentCategory and a
 * pending feedback string, and every change raises the matching property-change or custom events
 * so bound views refresh.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoldaTor.OperateWizard.KeyboardNavigation;
using SoldaTor.OperateWizard.Models;
using SoldaTor.OperateWizard.Search;
using SoldaTor.OperateWizard.State;
using Serilog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using System.Windows.Threading;

namespace SoldaTor.OperateWizard.ViewModels;

public partial class OperateWizardViewModel
{
    /// <summary>
    /// 处理已经被设置面板判定为“可用于位置映射”的按键。返回 false 表示调用方应继续
    /// 让 Tab 等系统快捷键或 TextBox 原有行为生效。
    /// </summary>
    public bool TryHandlePositionKey(string key, out GroupModel groupToReveal, out bool commandDispatched)
    {
        // Both out values are cleared first, so every return path, including the early false,
        // leaves them defined.
        groupToReveal = null;
        commandDispatched = false;
        if (!IsPositionMappingActive)
        {
            return false;
        }

        // The mapping chooses the action from the key and the current clock time, so timing rules
        // are checked on every key.
        PositionKeyAction action = _positionMapping.Handle(key, _clock.UtcNow);
        switch (action.Kind)
        {
            case PositionKeyActionKind.EnterGroup:
                // Keeping the group in this field lets CancelPositionSequence clear the
                // IsTemporarilyExpanded flag later.
                _temporarilyExpandedGroup = action.Group;
                _temporarilyExpandedGroup.IsTemporarilyExpanded = true;
                groupToReveal = action.Group;
                NotifyPositionMappingChanged();
                return true;
            case PositionKeyActionKind.ExecuteCommand:
                // Goes through the same ExecuteButton path as quick commands, but passes false as
                // the last argument where TryExecuteQuickCommand passes true. The method returns
                // true even when nothing was dispatched, because the key was consumed;
                // commandDispatched carries ExecuteButton's own result.
                commandDispatched = ExecuteButton(action.Command, _currentCategory, false);
                return true;
            case PositionKeyActionKind.Invalid:
                // A key that fits no position in the current group is still consumed and only
                // produces a status hint, so it never reaches the text box.
                ShowStatus("当前分组没有这个位置键，请使用角标所示键位，或按 Esc 取消。");
                return true;
            case PositionKeyActionKind.Expired:
                // A timed-out sequence is torn down and the key is swallowed rather than passed
                // on.
                CancelPositionSequence();
                return true;
            // Any other action kind returns false so the system or TextBox handles the key as
            // usual.
            default:
                return false;
        }
    }

    public bool CancelPositionSequence()
    {
        // Read before _positionMapping.Cancel() runs, so it reflects the state being cancelled;
        // the return value tells callers whether there was anything to cancel.
        bool hadSequence = HasPositionSequence || _temporarilyExpandedGroup is not null;
        _positionMapping.Cancel();
        if (_temporarilyExpandedGroup is not null)
        {
            _temporarilyExpandedGroup.IsTemporarilyExpanded = false;
            _temporarilyExpandedGroup = null;
        }

        // The event fires only on a real change, so repeated cancels raise no
        // PositionMappingChanged.
        if (hadSequence)
        {
            NotifyPositionMappingChanged();
        }

        return hadSequence;
    }

    public void ExpirePositionSequence()
    {
        // Full cleanup runs only when the mapping reports that the sequence has expired at this
        // time; otherwise the call just queries the mapping.
        if (_positionMapping.Expire(_clock.UtcNow))
        {
            CancelPositionSequence();
        }
    }

    public string GetMainTaskPositionHint(ButtonModel button)
    {
        // When hints are switched off, all three hint getters return an empty string instead of
        // querying the mapping.
        return ShowPositionHints ? _positionMapping.GetMainTaskHint(button) : string.Empty;
    }

    public string GetGroupPositionHint(GroupModel group)
    {
        return ShowPositionHints ? _positionMapping.GetGroupHint(group) : string.Empty;
    }

    public string GetCommandPositionHint(GroupModel group, ButtonModel button)
    {
        return ShowPositionHints ? _positionMapping.GetCommandHint(group, button) : string.Empty;
    }

    public bool IsCommandPositionHintActive(GroupModel group)
    {
        // Uses reference equality, so only the exact group instance the mapping has entered shows
        // command hints.
        return IsPositionMappingActive && ReferenceEquals(_positionMapping.CurrentGroup, group);
    }

    private void NotifyPositionMappingChanged()
    {
        PositionMappingChanged?.Invoke(this, EventArgs.Empty);
    }

    public bool QuickCommandActivationEnabled => _quickCommandActivationEnabled;
    public string QuickCommandActivationShortcut => _quickCommandActivationShortcut;
    public bool QuickCommandActivationHostAvailable => _quickCommandActivationHostAvailable;
    /// <summary>
    /// The shortcut can be configured only when enhanced navigation is available and the host also
    /// supports it.
    /// </summary>
    public bool CanConfigureQuickCommandActivation => IsEnhancedNavigationAvailable && QuickCommandActivationHostAvailable;

    public string QuickCommandActivationStatus
    {
        get
        {
            // Checks are in priority order. A pending message from a failed save or a rejected
            // recorded key wins until a successful save or RefreshQuickCommandActivationConflicts
            // clears it.
            if (_quickCommandActivationFeedback is not null)
            {
                return _quickCommandActivationFeedback;
            }

            if (!_quickCommandActivationHostAvailable)
            {
                return _quickCommandActivationHostFeedback ?? "当前 CAD 暂不支持快捷键唤起。";
            }

            if (_navigation is null)
            {
                return "目录配置尚未就绪，暂时无法保存唤起快捷键。";
            }

            // The stored text is parsed again on every read. An empty shortcut, such as after the
            // clear command, shows whatever error TryCreate reports for it.
            if (!QuickCommandActivationGesture.TryCreate(
                    QuickCommandActivationShortcut,
                    out QuickCommandActivationGesture gesture,
                    out string shortcutError))
            {
                return shortcutError;
            }

            // Clashes are checked even while activation is disabled, so the status warns before
            // the user enables it.
            string conflict = FindQuickCommandActivationConflict(gesture);
            if (conflict is not null)
            {
                return "与命令“" + conflict + "”的快捷键冲突，请更换组合键。";
            }

            return QuickCommandActivationEnabled
                ? "已启用 " + gesture.DisplayText + "；仅在 CAD 内唤起快捷命令。"
                : "快捷键尚未启用；可使用建议键位或录制其他组合键。";
        }
    }

    /// <summary>
    /// A null shortcut keeps the stored one and only flips the enabled flag. The feedback is
    /// discarded because a failed save has already put it into the status.
    /// </summary>
    public ICommand ToggleQuickCommandActivationCommand => _toggleQuickCommandActivationCommand ??= new RelayCommand(() =>
    {
        TrySaveQuickCommandActivation(
            enabled: !QuickCommandActivationEnabled,
            shortcut: null,
            out _);
    });

    /// <summary>
    /// Passing false with an empty string skips gesture validation in UpdateQuickCommandActivation,
    /// so clearing is not blocked by an invalid or conflicting stored shortcut.
    /// </summary>
    public ICommand ClearQuickCommandActivationShortcutCommand => _clearQuickCommandActivationShortcutCommand ??= new RelayCommand(() =>
    {
        TrySaveQuickCommandActivation(
            enabled: false,
            shortcut: string.Empty,
            out _);
    });

    /// <summary>
    /// A null enabled value keeps the current flag. The gesture's DisplayText is stored, and later
    /// reads parse that text back with the string overload of TryCreate.
    /// </summary>
    public bool TrySetQuickCommandActivationShortcut(Key key, ModifierKeys modifiers, out string feedback)
    {
        if (!QuickCommandActivationGesture.TryCreate(
                key,
                modifiers,
                out QuickCommandActivationGesture gesture,
                out feedback))
        {
            SetQuickCommandActivationFeedback(feedback);
            return false;
        }

        return TrySaveQuickCommandActivation(
            enabled: null,
            shortcut: gesture.DisplayText,
            out feedback);
    }

    public bool TryGetQuickCommandActivationGesture(out QuickCommandActivationGesture gesture)
    {
        gesture = null;
        // Every precondition must hold, and the stored text must parse, before a gesture is
        // returned. Otherwise gesture stays null and the method returns false.
        if (_disposed || !CanConfigureQuickCommandActivation || !QuickCommandActivationEnabled ||
            !QuickCommandActivationGesture.TryCreate(QuickCommandActivationShortcut, out QuickCommandActivationGesture configured, out _))
        {
            return false;
        }

        // A shortcut that clashes with a command shortcut is never handed out, even when
        // activation is enabled.
        if (FindQuickCommandActivationConflict(configured) is not null)
        {
            return false;
        }

        gesture = configured;
        return true;
    }

    public void SetQuickCommandActivationHostAvailability(bool available, string feedback)
    {
        _quickCommandActivationHostAvailable = available;
        // Host feedback is kept only while the host is unavailable, and
        // QuickCommandActivationStatus falls back to its default text when that feedback is null.
        _quickCommandActivationHostFeedback = available ? null : feedback;
        OnPropertyChanged(nameof(QuickCommandActivationHostAvailable));
        OnPropertyChanged(nameof(CanConfigureQuickCommandActivation));
        OnPropertyChanged(nameof(QuickCommandActivationStatus));
    }

    private bool TrySaveQuickCommandActivation(bool? enabled, string shortcut, out string feedback)
    {
        if (_disposed || _navigation is null)
        {
            feedback = "导航配置暂不可用，无法保存唤起快捷键。";
            SetQuickCommandActivationFeedback(feedback);
            return false;
        }

        // The delegate returns null to accept the change or an error message to reject it. When
        // TryUpdateValidated fails, the feedback it reports becomes the status.
        if (!_navigation.TryUpdateValidated(
                state => UpdateQuickCommandActivation(state, enabled, shortcut),
                out feedback))
        {
            SetQuickCommandActivationFeedback(feedback);
            return false;
        }

        // Stale feedback is cleared before the refresh so the status is computed again from the
        // saved state.
        _quickCommandActivationFeedback = null;
        RefreshNavigationState();
        return true;
    }

    private string UpdateQuickCommandActivation(
        OperateWizardUserNavigationState state,
        bool? enabled,
        string shortcut)
    {
        // A null enabled value falls back to the stored flag. Recording a new key while activation
        // is on is therefore rejected if the host has since become unavailable.
        bool effectiveEnabled = enabled ?? state.QuickCommandActivationEnabled;
        if (effectiveEnabled && !QuickCommandActivationHostAvailable)
        {
            return _quickCommandActivationHostFeedback ?? "当前 CAD 暂不支持快捷键唤起。";
        }

        // Validation runs only when activation is explicitly turned on or a non-blank shortcut is
        // supplied. Toggling on with a null shortcut validates the stored one, recording a key
        // validates the new one, and clearing validates nothing.
        if (enabled == true || !string.IsNullOrWhiteSpace(shortcut))
        {
            string shortcutToValidate = shortcut ?? state.QuickCommandActivationShortcut;
            if (!QuickCommandActivationGesture.TryCreate(shortcutToValidate, out QuickCommandActivationGesture gesture, out string gestureError))
            {
                return gestureError;
            }

            string conflict = FindQuickCommandActivationConflict(gesture);
            if (conflict is not null)
            {
                return "与命令“" + conflict + "”的快捷键冲突，请更换组合键。";
            }
        }

        // State is changed only after every check has passed. A null argument leaves its field as
        // it was, but an empty string is still written.
        if (enabled.HasValue)
        {
            state.QuickCommandActivationEnabled = enabled.Value;
        }

        if (shortcut is not null)
        {
            state.QuickCommandActivationShortcut = shortcut;
        }

        return null;
    }

    /// <summary>
    /// Scans the command shortcut settings and skips entries that do not parse. For the first entry
    /// with the same key and modifiers, it returns the CmdChsName of the first catalog command in
    /// any category whose CmdGlobalName matches the entry key ignoring case, or the raw entry key
    /// if none matches.
    /// </summary>
    private string FindQuickCommandActivationConflict(QuickCommandActivationGesture gesture)
    {
        if (_shortcutSettings?.Shortcuts is null)
        {
            return null;
        }

        foreach (var shortcut in _shortcutSettings.Shortcuts)
        {
            if (!QuickCommandActivationGesture.TryCreate(shortcut.Value, out QuickCommandActivationGesture commandGesture, out _) ||
                commandGesture.Key != gesture.Key ||
                commandGesture.Modifiers != gesture.Modifiers)
            {
                continue;
            }

            return _catalog.Categories
                .SelectMany(static category => category.CommandsById.Values)
                .FirstOrDefault(button => string.Equals(button.CmdGlobalName, shortcut.Key, StringComparison.OrdinalIgnoreCase))?.CmdChsName
                ?? shortcut.Key;
        }

        return null;
    }

    private void ApplyQuickCommandActivationSettings()
    {
        if (_navigation is null)
        {
            return;
        }

        _quickCommandActivationEnabled = _navigation.State.QuickCommandActivationEnabled;
        // A missing stored shortcut becomes an empty string, so status parsing never receives
        // null.
        _quickCommandActivationShortcut = _navigation.State.QuickCommandActivationShortcut ?? string.Empty;
        OnPropertyChanged(nameof(QuickCommandActivationEnabled));
        OnPropertyChanged(nameof(QuickCommandActivationShortcut));
        OnPropertyChanged(nameof(QuickCommandActivationStatus));
    }

    private void SetQuickCommandActivationFeedback(string feedback)
    {
        _quickCommandActivationFeedback = feedback;
        OnPropertyChanged(nameof(QuickCommandActivationStatus));
    }

    private void RefreshQuickCommandActivationConflicts()
    {
        // Clearing the pending feedback makes the status getter check for clashes again against
        // the current shortcut settings.
        _quickCommandActivationFeedback = null;
        OnPropertyChanged(nameof(QuickCommandActivationStatus));
    }

    public event EventHandler QuickCommandDataChanged;

    public string QuickCommandCategoryName => _currentCategory?.SecondControl ?? string.Empty;

    /// <summary>
    /// Builds a flat catalog for the current category only. Separators are skipped and duplicates
    /// are removed by CommandId ignoring case, so the first group that contains a command supplies
    /// its group name.
    /// </summary>
    public IReadOnlyList<QuickCommandResult> QueryQuickCommands(string query)
    {
        if (_disposed || _currentCategory is null)
        {
            return Array.Empty<QuickCommandResult>();
        }

        CategoryModel category = _currentCategory;
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        List<QuickCommandResult> catalog = new();
        foreach (GroupModel group in category.Groups)
        {
            foreach (ButtonModel button in group.Buttons)
            {
                if (!button.IsSeparator && seen.Add(button.CommandId))
                {
                    catalog.Add(new QuickCommandResult(category, group.Header, button));
                }
            }
        }

        // Navigation may be null, in which case suggestions skip the favorite and usage sources
        // and ranking treats every command as never used.
        OperateWizardCategoryNavigationState navigation = _navigation?.GetCategory(category.CategoryId);
        QuickCommandSearchMatcher matcher = new(query);
        if (matcher.IsEmpty)
        {
            return GetQuickCommandSuggestions(category, catalog, navigation);
        }

        // Negative ranks are filtered out. Among equal ranks, favorites come first, then the most
        // recently used; never-used commands get DateTime.MinValue and sort last, and ties end in
        // OriginalOrder.
        return catalog
            .Select(result => new { Result = result, Rank = matcher.GetMatchRank(result.Command, result.GroupName) })
            .Where(candidate => candidate.Rank >= 0)
            .OrderBy(candidate => candidate.Rank)
            .ThenByDescending(candidate => candidate.Result.Command.IsFavorite)
            .ThenByDescending(candidate => GetQuickCommandLastUsed(navigation, candidate.Result.CommandId))
            .ThenBy(candidate => candidate.Result.Command.OriginalOrder)
            .Select(candidate => candidate.Result)
            .ToList();
    }

    public bool TryExecuteQuickCommand(QuickCommandResult result, out string feedback)
    {
        if (!TryResolveQuickCommand(result, out ButtonModel command, out feedback))
        {
            return false;
        }

        // The feedback is whatever StatusMessage ExecuteButton leaves behind, so callers show the
        // same text as the main status.
        bool executed = ExecuteButton(command, _currentCategory, true);
        feedback = StatusMessage;
        return executed;
    }

    public bool TryToggleQuickFavorite(QuickCommandResult result, out string feedback)
    {
        if (!TryResolveQuickCommand(result, out ButtonModel command, out feedback))
        {
            return false;
        }

        if (_navigation is null)
        {
            feedback = "导航配置暂不可用，无法保存固定命令。";
            return false;
        }

        // The status is cleared first so the StatusMessage read afterwards reflects only this
        // toggle.
        DismissStatus();
        bool toggled = TryToggleFavoriteCore(command);
        feedback = StatusMessage;
        return toggled;
    }

    /// <summary>
    /// Results are snapshots. A result is rejected once the category instance has changed, its id
    /// is gone, or a different button instance now holds that id.
    /// </summary>
    private bool TryResolveQuickCommand(QuickCommandResult result, out ButtonModel command, out string feedback)
    {
        command = null;
        if (_disposed || _currentCategory is null || result is null)
        {
            feedback = "请选择当前专业中的命令。";
            return false;
        }

        if (!ReferenceEquals(result.Category, _currentCategory) ||
            !_currentCategory.CommandsById.TryGetValue(result.CommandId, out command) ||
            !ReferenceEquals(result.Command, command))
        {
            command = null;
            feedback = "当前专业已改变，请重新打开快捷命令。";
            return false;
        }

        feedback = null;
        return true;
    }

    /// <summary>
    /// Builds one ordered list with no repeats: favorites, then recent, then frequent commands,
    /// then main tasks, then the rest of the catalog. The shared seen set is also passed to
    /// _usagePolicy.
    /// </summary>
    private IReadOnlyList<QuickCommandResult> GetQuickCommandSuggestions(
        CategoryModel category,
        IReadOnlyList<QuickCommandResult> catalog,
        OperateWizardCategoryNavigationState navigation)
    {
        // Building this dictionary cannot hit a duplicate key, because the catalog was already
        // deduplicated with the same case-insensitive comparer.
        Dictionary<string, QuickCommandResult> byId = catalog.ToDictionary(
            static result => result.CommandId,
            StringComparer.OrdinalIgnoreCase);
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        List<QuickCommandResult> suggestions = new();

        if (navigation is not null)
        {
            // Favorite ids that are no longer in this category are dropped before the dictionary
            // lookup.
            Add(navigation.FavoriteCommandIds
                .Where(byId.ContainsKey)
                .Select(commandId => byId[commandId].Command));
            Add(_usagePolicy.GetRecent(category, navigation, seen));
            Add(_usagePolicy.GetFrequent(category, navigation, _clock.UtcNow, seen));
        }

        Add(category.MainTasks);
        // The final pass appends every remaining catalog command in catalog order, so an empty
        // query lists all of them.
        Add(catalog.Select(result => result.Command));
        return suggestions;

        void Add(IEnumerable<ButtonModel> commands)
        {
            foreach (ButtonModel command in commands)
            {
                // seen.Add runs before the dictionary lookup, so an id missing from the catalog is
                // still marked as seen and is skipped by later sources.
                if (command.IsSeparator || !seen.Add(command.CommandId) || !byId.TryGetValue(command.CommandId, out QuickCommandResult result))
                {
                    continue;
                }

                suggestions.Add(result);
            }
        }
    }

    private static DateTime GetQuickCommandLastUsed(OperateWizardCategoryNavigationState navigation, string commandId)
    {
        return navigation is not null && navigation.Usage.TryGetValue(commandId, out OperateWizardCommandUsageState usage)
            ? usage.LastUsedUtc
            : DateTime.MinValue;
    }

    private void NotifyQuickCommandDataChanged()
    {
        OnPropertyChanged(nameof(QuickCommandCategoryName));
        QuickCommandDataChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// These guards serve as CanExecute for the generated commands. Saving needs a ready layout and
    /// a non-blank name; renaming needs a selection and a non-blank name.
    /// </summary>
    private bool HasSelectedGroupToolbarLayout => IsGroupToolbarAvailable &&
        SelectedGroupToolbarLayoutProfile is not null;

    private bool CanApplyGroupToolbarLayout => HasSelectedGroupToolbarLayout && IsGroupToolbarLayoutReady;

    private bool CanSaveGroupToolbarLayout =>
        IsGroupToolbarLayoutReady && !string.IsNullOrWhiteSpace(GroupToolbarLayoutName);

    private bool CanRenameGroupToolbarLayout =>
        HasSelectedGroupToolbarLayout && !string.IsNullOrWhiteSpace(GroupToolbarLayoutName);

    [RelayCommand(CanExecute = nameof(CanSaveGroupToolbarLayout))]
    private void SaveGroupToolbarLayoutProfile()
    {
        string name = GroupToolbarLayoutName.Trim();
        if (RunGroupToolbarLayoutAction(
            () => _groupToolbarHost.SaveLayoutProfile(name),
            $"已保存布局方案“{name}”。"))
        {
            // The host reports only success or failure, so the new profile is selected again by
            // name after the refresh. If names repeat, the first match wins.
            SelectedGroupToolbarLayoutProfile = GroupToolbarLayoutProfiles
                .FirstOrDefault(profile => profile.Name == name);
        }
    }

    [RelayCommand(CanExecute = nameof(CanApplyGroupToolbarLayout))]
    private void ApplyGroupToolbarLayoutProfile()
    {
        GroupToolbarLayoutProfile profile = SelectedGroupToolbarLayoutProfile;
        RunGroupToolbarLayoutAction(
            () => _groupToolbarHost.ApplyLayoutProfile(profile.Id),
            $"已应用“{profile.Name}”。");
    }

    [RelayCommand(CanExecute = nameof(CanApplyGroupToolbarLayout))]
    private void UpdateGroupToolbarLayoutProfile()
    {
        GroupToolbarLayoutProfile profile = SelectedGroupToolbarLayoutProfile;
        RunGroupToolbarLayoutAction(
            () => _groupToolbarHost.UpdateLayoutProfile(profile.Id),
            $"已用当前布局更新“{profile.Name}”。");
    }

    [RelayCommand(CanExecute = nameof(CanRenameGroupToolbarLayout))]
    private void RenameGroupToolbarLayoutProfile()
    {
        string name = GroupToolbarLayoutName.Trim();
        RunGroupToolbarLayoutAction(
            () => _groupToolbarHost.RenameLayoutProfile(SelectedGroupToolbarLayoutProfile.Id, name),
            $"已重命名为“{name}”。");
    }

    [RelayCommand(CanExecute = nameof(HasSelectedGroupToolbarLayout))]
    private void DeleteGroupToolbarLayoutProfile()
    {
        GroupToolbarLayoutProfile profile = SelectedGroupToolbarLayoutProfile;
        RunGroupToolbarLayoutAction(
            () => _groupToolbarHost.DeleteLayoutProfile(profile.Id),
            $"已删除“{profile.Name}”。");
    }

    [RelayCommand(CanExecute = nameof(CanUndoGroupToolbarLayoutApplication))]
    private void UndoGroupToolbarLayoutApplication()
    {
        RunGroupToolbarLayoutAction(
            () => _groupToolbarHost.UndoLayoutApplication(),
            "已恢复应用方案前的布局。");
    }

    private bool RunGroupToolbarLayoutAction(Func<bool> action, string success)
    {
        try
        {
            // The warning version is captured before the action. If the action or the refresh
            // raises a layout warning, the success text does not overwrite it.
            int warningVersion = _groupToolbarLayoutWarningVersion;
            if (!action())
            {
                return false;
            }
            RefreshGroupToolbarLayouts();
            if (warningVersion == _groupToolbarLayoutWarningVersion)
            {
                GroupToolbarLayoutFeedback = success;
            }
            return true;
        }
        catch (Exception ex)
        {
            // Any exception is logged and reported both in the layout feedback and in the status
            // bar, and the method returns false instead of rethrowing.
            Log.Warning(ex, "操作浮动工具条布局方案失败");
            GroupToolbarLayoutFeedback = "布局方案操作失败，原有方案仍可使用，请稍后重试。";
            ShowStatus(GroupToolbarLayoutFeedback);
            return false;
        }
    }

    private void OnGroupToolbarLayoutStateChanged(object sender, EventArgs e)
    {
        RefreshGroupToolbarLayouts();
    }

    private void RefreshGroupToolbarLayouts()
    {
        // The selection id and the typed name are captured before the collection is cleared, so
        // both survive the rebuild. The selection becomes null if that id is gone.
        string selectedId = SelectedGroupToolbarLayoutProfile?.Id;
        string name = GroupToolbarLayoutName;
        IReadOnlyList<GroupToolbarLayoutProfile> profiles =
            _groupToolbarHost?.GetLayoutProfiles() ?? Array.Empty<GroupToolbarLayoutProfile>();
        GroupToolbarLayoutProfiles.Clear();
        foreach (GroupToolbarLayoutProfile profile in profiles)
        {
            GroupToolbarLayoutProfiles.Add(profile);
        }

        SelectedGroupToolbarLayoutProfile = GroupToolbarLayoutProfiles
            .FirstOrDefault(profile => profile.Id == selectedId);
        GroupToolbarLayoutName = name;
        // The && short-circuits, so the host is not dereferenced when the toolbar is unavailable;
        // both flags are then false.
        IsGroupToolbarLayoutReady = IsGroupToolbarAvailable && _groupToolbarHost.CanCaptureLayout;
        CanUndoGroupToolbarLayoutApplication = IsGroupToolbarAvailable &&
            _groupToolbarHost.CanUndoLayoutApplication;
    }

    /// <summary>
    /// The generated FollowThemeTitleColor and ClickBackgroundStrength properties start from the
    /// shared defaults in OperateWizardConfig.
    /// </summary>
    [ObservableProperty]
    private bool _followThemeTitleColor = OperateWizardConfig.DefaultGroupBoxConfig.FollowThemeTitleColor;

    [ObservableProperty]
    private bool _useSolidGroupHeaders;

    [ObservableProperty]
    private int _clickBackgroundStrength = OperateWizardConfig.DefaultLayoutTuning.ClickBackgroundStrength;
}
