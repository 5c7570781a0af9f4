/*
 * Appearance commands save the title color and recent-command hint settings. Both commands go
 * through ChangeAppearance, which clones the current settings, copies in the view model's live
 * click background strength and marker width, applies the caller's edits, and saves the clone.
 * Only after a successful save does the clone replace the in-memory settings.
 */
using System;
using System.Collections.Generic;
using SoldaTor.OperateWizard.Configuration;
using SoldaTor.OperateWizard.Abstractions;
using SoldaTor.OperateWizard.Models;
using SoldaTor.OperateWizard.KeyboardNavigation;
using SoldaTor.OperateWizard.State;
using SoldaTor.OperateWizard.Usage;
using Alrato.Core.FsSettings;
using SoldaTor.OperateWizard.Theming;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace SoldaTor.OperateWizard.ViewModels;

public partial class OperateWizardViewModel : ObservableObject, IDisposable
{
    [RelayCommand]
    private void ResetAppearancePreferences() => ChangeAppearance(settings =>
    {
        settings.FollowThemeTitleColor = true;
        settings.UseSolidGroupHeaders = false;
        settings.ClickBackgroundStrength = 14;
        settings.ClickMarkerWidth = 2;
        settings.SetHintStyle(RecentCommandHintStyle.BackgroundAndMarker);
    });

    [RelayCommand]
    private void CommitCommandHintPreview()
    {
        // When the previewed values already match the stored ones, there is nothing to save.
        if (ClickBackgroundStrength == _appearanceSettings.ClickBackgroundStrength && ClickMarkerWidth == _appearanceSettings.ClickMarkerWidth)
        {
            return;
        }

        // The empty update still saves, because ChangeAppearance itself copies the previewed
        // values into the clone.
        ChangeAppearance(_ => { });
    }

    private void ChangeAppearance(Action<OperateWizardAppearanceSettings> update)
    {
        var candidate = _appearanceSettings.Clone();
        candidate.ClickBackgroundStrength = ClickBackgroundStrength;
        candidate.ClickMarkerWidth = ClickMarkerWidth;
        // Runs last so the caller's edits override the copied preview values.
        update(candidate);

        try
        {
            // Saved under the user scope with a fixed section key. Changing the key would make
            // previously saved appearance settings unreachable.
            _appearanceSettingsStore.SaveSection(SettingsScope.User, "operateWizard.appearance", candidate);
            _appearanceSettings = candidate;
        }
        catch (Exception ex)
        {
            // 保存失败时保留调用前的内存值，避免 UI、设置和 ViewModel 分叉。
            Log.Error(ex, "保存操作向导标题与命令高亮设置失败");
            ShowStatus($"外观设置保存失败，操作已回滚：{ex.Message}");
        }

        // Runs whether or not the save succeeded, using either the saved clone or the unchanged
        // previous settings.
        ApplyAppearanceSettings();
        ApplyThemeColors(persistPreferences: false);
    }
}
