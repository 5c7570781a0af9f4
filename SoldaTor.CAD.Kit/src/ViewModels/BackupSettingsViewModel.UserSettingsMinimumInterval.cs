/*
 * Edits the local DWG backup settings held in UserSettings and writes them back. The constructor
 * reads the stored DwgFileSyncSetting once, converts its seconds to minutes, notes whether that
 * value was readable, and fills the bound properties. Save runs its checks in order: it commits
 * pending editor input, validates the annotated ranges, and checks the interval against the
 * minimum for new intervals. Only after all three pass does it change the stored setting and save.
 * If saving throws, the stored object is restored from a snapshot.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alrato.Core.FsSettings;
using SoldaTor.CAD.Kit.UI;
using SoldaTor.CAD.Kit.Utils;
using System.ComponentModel.DataAnnotations;
using System.Windows;

namespace SoldaTor.CAD.Kit.ViewModels;

public sealed partial class BackupSettingsViewModel : ObservableValidator
{
    private readonly UserSettings _userSettings;
    /// <summary>
    /// Saved interval in minutes as read at construction, or null when no setting exists or its
    /// seconds gave no minutes; Save passes it to DwgBackupInterval.CanSaveMinutes next to the
    /// current value.
    /// </summary>
    private readonly int? _savedIntervalMinutes;
    private readonly bool _hasInvalidSavedInterval;

    public string SaveSuccessMessage { get; set; } = "备份设置已保存。";

    [ObservableProperty]
    private bool _isLocalBackupEnable;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BackupIntervalWarning))]
    [Range(1, 60)]
    private int _localBackupIntervalMinutes;

    [ObservableProperty]
    [Range(1, 10, ErrorMessage = "保留最大dwg文件数量要在1-10个之间！")]
    private int _keepLastLocalFileCount;

    [ObservableProperty]
    private bool _isUseCurrentFileDir;

    [ObservableProperty]
    private string _customBackupPath;

    public int MinimumNewIntervalMinutes { get; }

    public string BackupIntervalRange => $"分钟（{MinimumNewIntervalMinutes}–60）";

    /// <summary>
    /// Null means no warning. A value below the minimum takes precedence over the
    /// invalid-saved-interval note: with a minimum of 10, entering 5 shows the short-interval text
    /// even if the stored value was unreadable.
    /// </summary>
    public string BackupIntervalWarning
    {
        get
        {
            if (LocalBackupIntervalMinutes < MinimumNewIntervalMinutes)
            {
                return ShortIntervalWarning;
            }

            return _hasInvalidSavedInterval
                ? "原间隔无效。保存设置后将采用当前填写的间隔。"
                : null;
        }
    }

    private string ShortIntervalWarning =>
        $"少于 {MinimumNewIntervalMinutes} 分钟可能让大图纸或同步目录频繁出现保存停顿。" +
        $"调整间隔时请设为至少 {MinimumNewIntervalMinutes} 分钟。";

    public BackupSettingsViewModel(UserSettings userSettings)
        : this(userSettings, FsSetting.Instance.MinimumDwgBackupIntervalMinutes)
    {
    }

    public BackupSettingsViewModel(UserSettings userSettings, int minimumNewIntervalMinutes)
    {
        // The minimum must lie in the same 1–60 range the interval's Range attribute allows, or no
        // valid entry could reach it.
        if (minimumNewIntervalMinutes < 1 || minimumNewIntervalMinutes > 60)
        {
            throw new ArgumentOutOfRangeException(nameof(minimumNewIntervalMinutes));
        }

        _userSettings = userSettings;
        MinimumNewIntervalMinutes = minimumNewIntervalMinutes;
        DwgFileSyncSetting setting = _userSettings.DwgFileSyncSetting;
        // A missing setting is read as 0 seconds, and only an existing setting whose seconds yield
        // no minutes is flagged invalid.
        _savedIntervalMinutes = DwgBackupInterval.ReadMinutes(setting?.LocalBackupIntervalSecond ?? 0);
        _hasInvalidSavedInterval = setting != null && !_savedIntervalMinutes.HasValue;
        // With no readable saved value the interval defaults to 15 minutes, raised to the minimum
        // if that is higher: a minimum of 20 gives 20, and a minimum of 5 gives 15.
        LocalBackupIntervalMinutes = _savedIntervalMinutes ?? Math.Max(
            15,
            MinimumNewIntervalMinutes);

        if (setting != null)
        {
            IsLocalBackupEnable = setting.IsLocalBackupEnable;
            KeepLastLocalFileCount = setting.KeepLastLocalFileCount;
            IsUseCurrentFileDir = setting.IsUseCurrentFileDir;
            CustomBackupPath = setting.CustomBackupPath;
        }

        // A custom-folder choice with a blank path has no target, so the current file's directory
        // is used instead.
        if (!IsUseCurrentFileDir && string.IsNullOrWhiteSpace(CustomBackupPath))
        {
            IsUseCurrentFileDir = true;
        }
    }

    [RelayCommand]
    private void BrowseCustomPath(Window window)
    {
        FolderPickerDialog dialog = new()
        {
            Title = "选择备份文件夹",
            InitialPath = CustomBackupPath ?? string.Empty
        };

        if (dialog.ShowDialog(window))
        {
            CustomBackupPath = dialog.ResultPath;
        }
    }

    [RelayCommand]
    private void Save(Window window)
    {
        // Committing editors first pushes text still held in focused inputs into the bound
        // properties, so validation and saving see the latest edits.
        if (window != null && !WindowEditorCommit.TryCommitEditors(window))
        {
            TaskDialogUtils.ShowWarning(
                "无法保存备份设置",
                "请修正输入框中的无效值。",
                window);
            return;
        }

        ValidateAllProperties();
        if (HasErrors)
        {
            TaskDialogUtils.ShowWarning(
                "无法保存备份设置",
                "请修正备份时间间隔或保留文件数量。",
                window);
            return;
        }

        bool canSaveInterval = DwgBackupInterval.CanSaveMinutes(
            LocalBackupIntervalMinutes,
            MinimumNewIntervalMinutes,
            _savedIntervalMinutes);
        // An unsaveable interval blocks saving only while backup is enabled. With backup off, the
        // other fields are still saved and the stored interval is left as it was.
        if (IsLocalBackupEnable && !canSaveInterval)
        {
            TaskDialogUtils.ShowWarning(
                "无法保存备份设置",
                ShortIntervalWarning,
                window);
            return;
        }

        DwgFileSyncSetting rollbackSetting = _userSettings.DwgFileSyncSetting;
        // With no stored setting a new one starts at 900 seconds (15 minutes), which stays if the
        // entered interval cannot be saved.
        DwgFileSyncSetting setting = rollbackSetting ?? new DwgFileSyncSetting
        {
            LocalBackupIntervalSecond = 900
        };

        (bool IsLocalBackupEnable, int LocalBackupIntervalSecond, int KeepLastLocalFileCount, bool IsUseCurrentFileDir, string CustomBackupPath) previousValues = (
            setting.IsLocalBackupEnable,
            setting.LocalBackupIntervalSecond,
            setting.KeepLastLocalFileCount,
            setting.IsUseCurrentFileDir,
            setting.CustomBackupPath);

        try
        {
            setting.IsLocalBackupEnable = IsLocalBackupEnable;
            if (canSaveInterval)
            {
                // The interval is stored in seconds, so 30 minutes becomes 1800.
                setting.LocalBackupIntervalSecond = LocalBackupIntervalMinutes * 60;
            }

            setting.KeepLastLocalFileCount = KeepLastLocalFileCount;
            setting.IsUseCurrentFileDir = IsUseCurrentFileDir;
            setting.CustomBackupPath = CustomBackupPath;

            _userSettings.DwgFileSyncSetting = setting;
            _userSettings.Save();
        }
        catch (Exception ex)
        {
            // The edits went to the stored object itself, so each field is put back from the
            // snapshot. Resetting the reference also returns a newly created setting to null.
            setting.IsLocalBackupEnable = previousValues.IsLocalBackupEnable;
            setting.LocalBackupIntervalSecond = previousValues.LocalBackupIntervalSecond;
            setting.KeepLastLocalFileCount = previousValues.KeepLastLocalFileCount;
            setting.IsUseCurrentFileDir = previousValues.IsUseCurrentFileDir;
            setting.CustomBackupPath = previousValues.CustomBackupPath;
            _userSettings.DwgFileSyncSetting = rollbackSetting;
            TaskDialogUtils.ShowError("保存备份设置", ex, window);
            return;
        }

        TaskDialogUtils.ShowMessage("保存成功", SaveSuccessMessage, window);
        // The window closes only after a successful save; each failure path above returns and
        // leaves it open.
        window?.Close();
    }

    [RelayCommand]
    private void Cancel(Window window)
    {
        window?.Close();
    }
}
