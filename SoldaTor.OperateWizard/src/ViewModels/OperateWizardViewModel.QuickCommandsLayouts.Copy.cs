/*
 * Holds the part of the wizard view model behind three features: the global shortcut that opens
 * the quick-command panel, the search and suggestion list inside that panel, and the saved layout
 * schemes of the floating group toolbar. Shortcut changes go through
 * TrySaveQuickCommandActivation, which validates them, writes them into the navigation state and
 * then reloads the cached fields from that state. QuickCommandActivationStatus is a computed
 * message that is re-raised after each such change. Quick-command results carry the category and
 * command object they came from, and TryResolveQuickCommand checks them against the current
 * category before anything acts on them. Toolbar layout commands all run through
 * RunGroupToolbarLayoutAction, which refreshes the profile list after a successful action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoldaTor.OperateWizard.KeyboardNavigation;
using SoldaTor.OperateWizard.Models;
using SoldaTor.OperateWizard.Search;
using SoldaTor.OperateWizard.State;

namespace SoldaTor.OperateWizard.ViewModels
{
    public partial class OperateWizardViewModel : ObservableObject, IDisposable
    {
        [ObservableProperty]
        private bool _followThemeTitleColor;
        [ObservableProperty]
        private bool _useSolidGroupHeaders;
        [ObservableProperty]
        private int _clickBackgroundStrength = 39;
        /// <summary>
        /// Changing the hint style also raises change notifications for ShowClickBackground and
        /// ShowClickMarker, so bindings to those derived flags refresh with it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowClickBackground))]
        [NotifyPropertyChangedFor(nameof(ShowClickMarker))]
        private RecentCommandHintStyle _commandHintStyle = RecentCommandHintStyle.VerticalAccent;
        [ObservableProperty]
        private int _clickMarkerWidth = 3;
        [ObservableProperty]
        private SolidColorBrush? _menuGroupHeaderBackground;

        #region 快捷键唤起快捷命令面板

        /// <summary>
        /// 获取当前唤起快捷键设置的状态消息和配置可用性。
        /// </summary>
        public string QuickCommandActivationStatus
        {
            get
            {
                // The checks run in priority order, and the first one that applies decides the
                // message. A pending error from a failed save is shown first, then host support,
                // then navigation readiness, then whether the saved text parses, then a clash with
                // a command shortcut, and only after that whether the shortcut is enabled.
                if (_quickCommandActivationFeedback != null)
                    return _quickCommandActivationFeedback;
                if (!_quickCommandActivationHostAvailable)
                    return _quickCommandActivationHostFeedback ?? "当前 CAD 暂不支持快捷键唤起。";
                if (_navigation is null)
                    return "目录配置尚未就绪，暂时无法保存唤起快捷键。";
                if (!QuickCommandActivationGesture.TryCreate(QuickCommandActivationShortcut, out var gesture,
                        out var message))
                    return message;
                var conflict = FindQuickCommandActivationConflict(gesture);
                if (conflict != null)
                    return $"与命令“{conflict}”的快捷键冲突，请更换组合键。";
                if (!QuickCommandActivationEnabled)
                    return "快捷键尚未启用；可使用建议键位或录制其他组合键。";
                // The gesture is not null here because TryCreate succeeded above.
                return $"已启用 {gesture!.DisplayText}；仅在 CAD 内唤起快捷命令。";
            }
        }

        /// <summary>启用或暂停已经保存的唤起快捷键。</summary>
        public ICommand ToggleQuickCommandActivationCommand => _toggleQuickCommandActivationCommand ??=
            new RelayCommand(() =>
            {
                // Conflicts are checked only when enabling. Pausing a clashing shortcut is still
                // allowed, because that removes the clash.
                var enabled = !QuickCommandActivationEnabled;
                TrySaveQuickCommandActivation(enabled, QuickCommandActivationShortcut, out _, checkConflict: enabled);
            });

        /// <summary>清除已经保存的唤起快捷键。</summary>
        public ICommand ClearQuickCommandActivationShortcutCommand => _clearQuickCommandActivationShortcutCommand ??=
            new RelayCommand(() => TrySaveQuickCommandActivation(false, string.Empty, out _, checkConflict: true));

        /// <summary>保存用户录制的唤起快捷键。</summary>
        public bool TrySetQuickCommandActivationShortcut(Key key, ModifierKeys modifiers, out string feedback)
        {
            if (!QuickCommandActivationGesture.TryCreate(key, modifiers, out var gesture, out feedback))
            {
                SetQuickCommandActivationFeedback(feedback);
                return false;
            }

            // The current enabled flag is kept, and the normalized display text of the recorded
            // keys is what gets stored.
            return TrySaveQuickCommandActivation(QuickCommandActivationEnabled, gesture!.DisplayText, out feedback);
        }

        /// <summary>返回可供全局键盘钩子匹配的已保存唤起快捷键。</summary>
        public bool TryGetQuickCommandActivationGesture(out QuickCommandActivationGesture? gesture)
        {
            gesture = null;
            // Returns no gesture when the view model is disposed, cannot be configured, or has the
            // shortcut disabled. It also returns none when the stored text does not parse or
            // clashes with a command shortcut, so the hook never matches a clashing combination.
            if (_disposed || !CanConfigureQuickCommandActivation || !QuickCommandActivationEnabled)
                return false;
            if (!QuickCommandActivationGesture.TryCreate(QuickCommandActivationShortcut, out var configured, out _))
                return false;
            var conflict = FindQuickCommandActivationConflict(configured);
            if (conflict != null)
                return false;
            gesture = configured;
            return true;
        }

        /// <summary>由 Host 根据当前 CAD 的支持范围更新唤起快捷键配置入口。</summary>
        public void SetQuickCommandActivationHostAvailability(bool available, string feedback)
        {
            _quickCommandActivationHostAvailable = available;
            // The host message is kept only while the host is unavailable; once it becomes
            // available, the status falls through to the later checks.
            _quickCommandActivationHostFeedback = available ? null : feedback;
            OnPropertyChanged(nameof(QuickCommandActivationHostAvailable));
            OnPropertyChanged(nameof(CanConfigureQuickCommandActivation));
            OnPropertyChanged(nameof(QuickCommandActivationStatus));
        }

        private bool TrySaveQuickCommandActivation(bool enabled, string? shortcut, out string? feedback,
            bool checkConflict = true)
        {
            feedback = null;
            // Validation stops at the first failure. When disabling with a blank shortcut, none of
            // the branches set feedback, so the save goes straight through.
            if (_disposed || _navigation is null)
                feedback = "导航配置暂不可用，无法保存唤起快捷键。";
            else if (enabled && !QuickCommandActivationHostAvailable)
                feedback = _quickCommandActivationHostFeedback ?? "当前 CAD 暂不支持快捷键唤起。";
            else if (enabled || !string.IsNullOrWhiteSpace(shortcut))
            {
                // This branch is reached when enabling, or when a non-blank shortcut is given. An
                // enabled save with a blank shortcut fails here, because TryCreate receives the
                // blank text.
                if (!QuickCommandActivationGesture.TryCreate(shortcut, out var gesture, out feedback))
                {
                    SetQuickCommandActivationFeedback(feedback);
                    return false;
                }

                // The shortcut is replaced by the canonical display text, so equivalent spellings
                // are stored the same way.
                shortcut = gesture!.DisplayText;
                var conflict = FindQuickCommandActivationConflict(gesture);
                if (checkConflict && conflict != null)
                    feedback = $"与命令“{conflict}”的快捷键冲突，请更换组合键。";
            }

            if (feedback != null)
            {
                SetQuickCommandActivationFeedback(feedback);
                return false;
            }

            var value = enabled;
            var shortcutValue = shortcut;
            // Both settings are written in one TryUpdate call. If the update fails, the message it
            // returns becomes the pending feedback and the cached fields are left unchanged.
            if (!_navigation!.TryUpdate(state =>
                {
                    state.QuickCommandActivationEnabled = value;
                    state.QuickCommandActivationShortcut = shortcutValue;
                }, out feedback))
            {
                SetQuickCommandActivationFeedback(feedback);
                return false;
            }

            // After a successful save, any old error is cleared and the cached enabled flag and
            // shortcut are reloaded from the navigation state, so the view shows what was actually
            // stored.
            _quickCommandActivationFeedback = null;
            ApplyQuickCommandActivationSettings();
            OnPropertyChanged(nameof(NavigationStateJson));
            return true;
        }

        private string? FindQuickCommandActivationConflict(QuickCommandActivationGesture gesture)
        {
            // _shortcutSettings.Shortcuts is read as pairs of a command global name and its
            // shortcut text. Entries whose text does not parse are ignored.
            if (_shortcutSettings?.Shortcuts is null)
                return null;

            foreach (var shortcut in _shortcutSettings.Shortcuts)
            {
                if (!QuickCommandActivationGesture.TryCreate(shortcut.Value, out var existing, out _))
                    continue;
                // Two gestures clash only when both the key and the exact modifier set are equal.
                if (existing!.Key != gesture.Key || existing.Modifiers != gesture.Modifiers)
                    continue;

                // The first clashing entry wins. Its command is looked up across all categories by
                // global name, ignoring case, and its Chinese display name is returned; if no
                // command matches, the raw global name is used.
                return _catalog.Categories
                    .SelectMany(category => category.CommandsById.Values)
                    .FirstOrDefault(button => string.Equals(button.CmdGlobalName, shortcut.Key,
                        StringComparison.OrdinalIgnoreCase))?.CmdChsName
                    ?? shortcut.Key;
            }

            return null;
        }

        private void ApplyQuickCommandActivationSettings()
        {
            if (_navigation is null)
                return;

            _quickCommandActivationEnabled = _navigation.State.QuickCommandActivationEnabled;
            // A null stored shortcut is cached as an empty string.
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
            // Dropping the pending error makes the status recompute its conflict check against the
            // current command shortcut settings.
            _quickCommandActivationFeedback = null;
            OnPropertyChanged(nameof(QuickCommandActivationStatus));
        }

        #endregion
        #region 快捷命令查询

        /// <summary>
        /// 当快捷命令面板所属目录或其命令数据发生变化时触发。
        /// </summary>
        public event EventHandler? QuickCommandDataChanged;

        /// <summary>
        /// 获取当前打开的快捷命令面板所属专业名称。
        /// </summary>
        public string QuickCommandCategoryName => _currentCategory?.SecondControl ?? string.Empty;

        /// <summary>
        /// 查询当前专业内仍然有效的命令，并按查询匹配度、收藏、最近使用和原始顺序排序。
        /// </summary>
        public IReadOnlyList<QuickCommandResult> QueryQuickCommands(string? query)
        {
            if (_disposed || _currentCategory is null)
                return Array.Empty<QuickCommandResult>();

            var category = _currentCategory;
            var deduplicated = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var catalog = new List<QuickCommandResult>();

            // 跳过分隔项并按命令ID去重，防止重复路径键或可见与窄窗口按钮对同一命令产生重复结果。
            foreach (var group in category.Groups)
            foreach (var command in group.Buttons)
            {
                // A separator is skipped, and so is any command whose id was already added,
                // case-insensitively. Later entries with the same id are dropped and the first one
                // is kept.
                if (command.IsSeparator || !deduplicated.Add(command.CommandId))
                    continue;
                catalog.Add(new QuickCommandResult(category, group.Header, command));
            }

            var navigation = _navigation?.GetCategory(category.CategoryId);
            var matcher = new QuickCommandSearchMatcher(query);
            // With no query, the result is the suggestion list instead of a filtered search.
            if (matcher.IsEmpty)
                return GetQuickCommandSuggestions(category, catalog, navigation);

            // A negative rank means no match. Matches are sorted by rank first, where a lower
            // value is a better match. Ties go to favorites first, then to the most recently used,
            // then to catalog order. For example, two commands with rank 0 where only one is a
            // favorite put the favorite first.
            return catalog
                .Select(result => new
                    { Result = result, Rank = matcher.GetMatchRank(result.Command, result.GroupName) })
                .Where(candidate => candidate.Rank >= 0)
                .OrderBy(candidate => candidate.Rank)
                .ThenByDescending(candidate => candidate.Result.Command.IsFavorite)
                .ThenByDescending(candidate => GetQuickCommandLastUsed(navigation, candidate.Result.CommandId))
                .ThenBy(candidate => candidate.Result.Command.OriginalOrder)
                .Select(candidate => candidate.Result)
                .ToList();
        }

        /// <summary>
        /// 通过复用主目录的命令分发来执行快捷命令。
        /// </summary>
        public bool TryExecuteQuickCommand(QuickCommandResult result, out string? feedback)
        {
            if (!TryResolveQuickCommand(result, out var command, out feedback))
                return false;

            // The command runs through the main catalog's ExecuteButton with the current category,
            // and the resulting StatusMessage is handed back as feedback.
            var executed = ExecuteButton(command!, _currentCategory, true);
            feedback = StatusMessage;
            return executed;
        }

        /// <summary>
        /// 通过复用主目录的收藏保存反馈来切换收藏。
        /// </summary>
        public bool TryToggleQuickFavorite(QuickCommandResult result, out string? feedback)
        {
            if (!TryResolveQuickCommand(result, out var command, out feedback))
                return false;
            if (_navigation is null)
            {
                feedback = "导航配置暂不可用，无法保存固定命令。";
                return false;
            }

            // The status is cleared before the toggle, so the feedback read afterwards comes from
            // StatusMessage as it stands after this toggle.
            DismissStatus();
            var succeeded = TryToggleFavoriteCore(command!);
            feedback = StatusMessage;
            return succeeded;
        }

        private bool TryResolveQuickCommand(QuickCommandResult result, out ButtonModel? command, out string? feedback)
        {
            command = null;
            if (_disposed || _currentCategory is null || result is null)
            {
                feedback = "请选择当前专业中的命令。";
                return false;
            }

            // 有意比较存储的身份而非命令文本，使重复显示名和可见入口之间不会互相误改。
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

        private IReadOnlyList<QuickCommandResult> GetQuickCommandSuggestions(
            CategoryModel category,
            IReadOnlyList<QuickCommandResult> catalog,
            OperateWizardCategoryNavigationState? navigation)
        {
            // The catalog is already deduplicated case-insensitively by id, so building this
            // dictionary cannot hit a duplicate key.
            var byId = catalog.ToDictionary(result => result.CommandId, StringComparer.OrdinalIgnoreCase);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var suggestions = new List<QuickCommandResult>();

            void Add(IEnumerable<ButtonModel> commands)
            {
                foreach (var command in commands)
                {
                    // A command is added only if CanUseAsSuggestion accepts it, given the catalog,
                    // category id, byId and the ids seen so far. Adding its id to seen stops any
                    // later source from listing it again.
                    if (!QuickCommandResult.CanUseAsSuggestion(_catalog, category.CategoryId, byId, command,
                            seen))
                        continue;
                    seen.Add(command.CommandId);
                    suggestions.Add(byId[command.CommandId]);
                }
            }

            if (navigation is not null)
            {
                // Sources are merged in this order: favorites, recent, frequent, the category's
                // main tasks, and then every remaining catalog command. Favorite ids missing from
                // the catalog are filtered out before the CommandsById lookup.
                Add(navigation.FavoriteCommandIds
                    .Where(byId.ContainsKey)
                    .Select(commandId => category.CommandsById[commandId]));
                Add(_usagePolicy.GetRecent(category, navigation, seen));
                // The frequency ranking is given the clock's current UTC time.
                Add(_usagePolicy.GetFrequent(category, navigation, _clock.UtcNow, seen));
            }

            Add(category.MainTasks);
            Add(catalog.Select(result => result.Command));

            return suggestions;
        }

        private static DateTime GetQuickCommandLastUsed(OperateWizardCategoryNavigationState? navigation,
            string commandId)
        {
            // A command with no usage record gets DateTime.MinValue, so it sorts after every used
            // command in the descending ordering.
            return navigation?.Usage.TryGetValue(commandId, out var usage) == true
                ? usage.LastUsedUtc
                : DateTime.MinValue;
        }

        private void NotifyQuickCommandDataChanged()
        {
            OnPropertyChanged(nameof(QuickCommandCategoryName));
            QuickCommandDataChanged?.Invoke(this, EventArgs.Empty);
        }

        #endregion
        #region 全局功能工具条布局方案的绑定命令

        private bool HasSelectedGroupToolbarLayout => IsGroupToolbarAvailable && SelectedGroupToolbarLayoutProfile is not null;

        private bool CanApplyGroupToolbarLayout => HasSelectedGroupToolbarLayout && IsGroupToolbarLayoutReady;

        /// <summary>
        /// Saving needs a ready toolbar and a non-blank name. Applying and updating need a selected
        /// profile as well as readiness. Renaming needs a selection and a non-blank name.
        /// </summary>
        private bool CanSaveGroupToolbarLayout =>
            IsGroupToolbarLayoutReady && !string.IsNullOrWhiteSpace(GroupToolbarLayoutName);

        private bool CanRenameGroupToolbarLayout =>
            HasSelectedGroupToolbarLayout && !string.IsNullOrWhiteSpace(GroupToolbarLayoutName);

        [RelayCommand(CanExecute = nameof(CanSaveGroupToolbarLayout))]
        private void SaveGroupToolbarLayoutProfile()
        {
            var name = GroupToolbarLayoutName.Trim();
            // After a successful save, the profile whose name exactly equals the trimmed text is
            // selected from the refreshed list.
            if (RunGroupToolbarLayoutAction(() => _groupToolbarHost!.SaveLayoutProfile(name), $"已保存布局方案“{name}”。"))
                SelectedGroupToolbarLayoutProfile = GroupToolbarLayoutProfiles.FirstOrDefault(profile => profile.Name == name);
        }

        [RelayCommand(CanExecute = nameof(CanApplyGroupToolbarLayout))]
        private void ApplyGroupToolbarLayoutProfile()
        {
            var selected = SelectedGroupToolbarLayoutProfile!;
            RunGroupToolbarLayoutAction(() => _groupToolbarHost!.ApplyLayoutProfile(selected.Id),
                $"已应用“{selected.Name}”。");
        }

        [RelayCommand(CanExecute = nameof(CanApplyGroupToolbarLayout))]
        private void UpdateGroupToolbarLayoutProfile()
        {
            var selected = SelectedGroupToolbarLayoutProfile!;
            RunGroupToolbarLayoutAction(() => _groupToolbarHost!.UpdateLayoutProfile(selected.Id),
                $"已用当前布局更新“{selected.Name}”。");
        }

        [RelayCommand(CanExecute = nameof(CanRenameGroupToolbarLayout))]
        private void RenameGroupToolbarLayoutProfile()
        {
            var name = GroupToolbarLayoutName.Trim();
            RunGroupToolbarLayoutAction(() => _groupToolbarHost!.RenameLayoutProfile(SelectedGroupToolbarLayoutProfile!.Id, name),
                $"已重命名为“{name}”。");
        }

        [RelayCommand(CanExecute = nameof(HasSelectedGroupToolbarLayout))]
        private void DeleteGroupToolbarLayoutProfile()
        {
            var selected = SelectedGroupToolbarLayoutProfile!;
            RunGroupToolbarLayoutAction(() => _groupToolbarHost!.DeleteLayoutProfile(selected.Id),
                $"已删除“{selected.Name}”。");
        }

        [RelayCommand(CanExecute = nameof(CanUndoGroupToolbarLayoutApplication))]
        private void UndoGroupToolbarLayoutApplication()
        {
            RunGroupToolbarLayoutAction(() => _groupToolbarHost!.UndoLayoutApplication(), "已恢复应用方案前的布局。");
        }

        private bool RunGroupToolbarLayoutAction(Func<bool> action, string success)
        {
            try
            {
                // The warning version is captured before the action. If it changes while the
                // action and refresh run, a new warning has arrived and the success text is not
                // written over it.
                var warningVersion = _groupToolbarLayoutWarningVersion;
                // When an action returns false, the method returns without changing the feedback.
                if (!action())
                    return false;
                RefreshGroupToolbarLayouts();
                // 保留后台完成的位置保存警告，不让成功消息覆盖仍然有效的诊断反馈。
                if (warningVersion == _groupToolbarLayoutWarningVersion)
                    GroupToolbarLayoutFeedback = success;
                return true;
            }
            catch (Exception exception)
            {
                // Any exception is logged. A generic message is then put into both the layout
                // feedback and the status bar, and the command reports failure.
                Serilog.Log.Warning(exception, "操作浮动工具条布局方案失败");
                GroupToolbarLayoutFeedback = "布局方案操作失败，原有方案仍可使用，请稍后重试。";
                ShowStatus(GroupToolbarLayoutFeedback);
                return false;
            }
        }

        private void OnGroupToolbarLayoutStateChanged(object? sender, EventArgs e)
        {
            RefreshGroupToolbarLayouts();
        }

        private void RefreshGroupToolbarLayouts()
        {
            // The selected id and the typed name are captured before the list is rebuilt. The
            // selection is restored by id, so a deleted profile leaves nothing selected. The name
            // is written back after the selection is reassigned.
            var selectedId = SelectedGroupToolbarLayoutProfile?.Id;
            var name = GroupToolbarLayoutName;
            var profiles = _groupToolbarHost?.GetLayoutProfiles() ?? Array.Empty<GroupToolbarLayoutProfile>();
            GroupToolbarLayoutProfiles.Clear();
            foreach (var profile in profiles)
                GroupToolbarLayoutProfiles.Add(profile);
            SelectedGroupToolbarLayoutProfile = GroupToolbarLayoutProfiles.FirstOrDefault(profile => profile.Id == selectedId);
            GroupToolbarLayoutName = name;
            // Readiness and undo availability are re-read from the host on every refresh, which
            // updates the command availability flags.
            IsGroupToolbarLayoutReady = IsGroupToolbarAvailable && _groupToolbarHost!.CanCaptureLayout;
            CanUndoGroupToolbarLayoutApplication = IsGroupToolbarAvailable && _groupToolbarHost!.CanUndoLayoutApplication;
        }

        #endregion
    }
}
