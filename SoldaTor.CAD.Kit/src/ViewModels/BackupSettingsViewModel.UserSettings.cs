/*
 * Edits the local DWG backup settings held in UserSettings through bound, range-validated
 * properties, with commands to pick a folder, save and cancel. The constructor copies any stored
 * setting into the properties, converting seconds to minutes. Save first commits pending editor
 * input, then validates, then writes the values back in seconds and persists them. If persisting
 * throws, the stored object and reference are restored and an error is shown, so the in-memory
 * settings keep their earlier state.
 */
#nullable enable

using System;
using System.ComponentModel.DataAnnotations;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alrato.Core.FsSettings;
using SoldaTor.CAD.Kit.UI;

namespace SoldaTor.CAD.Kit.ViewModels;

public sealed partial class BackupSettingsViewModel : ObservableValidator
{
    private readonly UserSettings _userSettings;

    [ObservableProperty]
    private bool _isLocalBackupEnable;

    [ObservableProperty]
    [Range(1, 60, ErrorMessage = "dwg文件的备份时间间隔要在1-60分钟之间！")]
    private int _localBackupIntervalMinutes = 15;

    [ObservableProperty]
    [Range(1, 10, ErrorMessage = "保留最大dwg文件数量要在1-10个之间！")]
    private int _keepLastLocalFileCount = 5;

    [ObservableProperty]
    private bool _isUseCurrentFileDir;

    [ObservableProperty]
    private string? _customBackupPath;

    public BackupSettingsViewModel(UserSettings userSettings)
    {
        _userSettings = userSettings;

        if (_userSettings.DwgFileSyncSetting is { } settings)
        {
            IsLocalBackupEnable = settings.IsLocalBackupEnable;
            // The stored interval is in seconds and integer division truncates, e.g. 900 gives 15
            // and 90 gives 1. Anything under 60 gives 0, which fails the 1–60 range on save until
            // it is changed.
            LocalBackupIntervalMinutes = settings.LocalBackupIntervalSecond / 60;
            KeepLastLocalFileCount = settings.KeepLastLocalFileCount;
            IsUseCurrentFileDir = settings.IsUseCurrentFileDir;
            CustomBackupPath = settings.CustomBackupPath;
        }

        // With no custom path to use, the dialog falls back to the current file's directory, so it
        // never opens with neither location usable.
        if (!IsUseCurrentFileDir && string.IsNullOrWhiteSpace(CustomBackupPath))
            IsUseCurrentFileDir = true;
    }

    [RelayCommand]
    private void BrowseCustomPath(System.Windows.Window? window)
    {
        var dialog = new Utils.FolderPickerDialog
        {
            Title = "选择备份文件夹",
            InitialPath = CustomBackupPath ?? string.Empty,
        };
        if (dialog.ShowDialog(window))
            CustomBackupPath = dialog.ResultPath;
    }

    [RelayCommand]
    private void Save(System.Windows.Window? window)
    {
        // Pending text in bound editors is pushed into the properties before validation. This step
        // is skipped when no window is passed.
        if (window != null && !WindowEditorCommit.TryCommitEditors(window))
        {
            Utils.TaskDialogUtils.ShowWarning("无法保存备份设置", "请修正输入框中的无效值。", window);
            return;
        }

        // Runs every Range rule, including ones on properties the user never touched, so HasErrors
        // reflects all the current values.
        ValidateAllProperties();
        if (HasErrors)
        {
            Utils.TaskDialogUtils.ShowWarning("无法保存备份设置", "请修正备份时间间隔或保留文件数量。", window);
            return;
        }

        var original = _userSettings.DwgFileSyncSetting;
        // When nothing is stored yet, a new object is filled and assigned. On failure, the
        // original null is restored.
        var setting = original ?? new DwgFileSyncSetting();

        // Takes a snapshot of the old values, so a failed save can undo the in-place changes made
        // to a shared existing object.
        var previous = (
            setting.IsLocalBackupEnable,
            setting.LocalBackupIntervalSecond,
            setting.KeepLastLocalFileCount,
            setting.IsUseCurrentFileDir,
            setting.CustomBackupPath);

        try
        {
            setting.IsLocalBackupEnable = IsLocalBackupEnable;
            setting.LocalBackupIntervalSecond = LocalBackupIntervalMinutes * 60;
            setting.KeepLastLocalFileCount = KeepLastLocalFileCount;
            setting.IsUseCurrentFileDir = IsUseCurrentFileDir;
            setting.CustomBackupPath = CustomBackupPath;
            _userSettings.DwgFileSyncSetting = setting;
            _userSettings.Save();
        }
        catch (Exception ex)
        {
            // Restores both the field values and the original reference. Otherwise a failed Save
            // would leave unsaved values live in UserSettings.
            setting.IsLocalBackupEnable = previous.Item1;
            setting.LocalBackupIntervalSecond = previous.Item2;
            setting.KeepLastLocalFileCount = previous.Item3;
            setting.IsUseCurrentFileDir = previous.Item4;
            setting.CustomBackupPath = previous.Item5;
            _userSettings.DwgFileSyncSetting = original;
            Utils.TaskDialogUtils.ShowError("保存备份设置", ex, window);
            return;
        }

        // The window closes only after a successful save. Both failure paths return early with the
        // window still open.
        Utils.TaskDialogUtils.ShowMessage("保存成功", "备份设置已保存，重启CAD后生效。", window);
        window?.Close();
    }

    [RelayCommand]
    private void Cancel(System.Windows.Window? window)
    {
        window?.Close();
    }
}
