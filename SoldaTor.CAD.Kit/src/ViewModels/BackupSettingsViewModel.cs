/*
 * Edits backup settings with validation and writes them into a BackupSettingsConfig instance. Load
 * copies values from the config into observable properties and validates them. The interval and
 * the backup action go into the config as soon as they change, while the enabled flag and the
 * kept-file count reach it only when Save is called.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoldaTor.CAD.Common.Config;
using SoldaTor.CAD.Common.UI;
using SoldaTor.CAD.Kit.UI;

namespace SoldaTor.CAD.Kit.ViewModels;

/// <summary>
/// 备份设置视图模型（MVVM）。
/// 负责加载/保存 <see cref="BackupSettingsConfig"/>。
/// </summary>
public partial class BackupSettingsViewModel : ObservableValidator
{
    private BackupSettingsConfig _config;

    [ObservableProperty]
    private bool _localBackupEnabled;

    [ObservableProperty]
    [Required]
    [Range(typeof(int), "1", "9999", ErrorMessage = "本地备份频率需要填入大于等于 1 的数值")]
    private int _localBackupIntervalMinutes;

    [ObservableProperty]
    [Range(typeof(int), "1", "9999", ErrorMessage = "保留的本地文件数量需要填入大于等于 1 的数值")]
    private int _keepLastLocalFileCount;

    /// <summary>
    /// 绑定到界面的本地备份处理方式，直接读写配置中的 <see cref="LocalBackupAction"/>。
    /// </summary>
    public LocalBackupAction SelectedAction
    {
        get => _config?.LocalBackupAction ?? LocalBackupAction.Ignore;
        set
        {
            if (_config == null)
            {
                return;
            }
            if (_config.LocalBackupAction != value)
            {
                _config.LocalBackupAction = value;
            }
            // PropertyChanged is raised even when the value didn't change. The setter writes the
            // config directly, so this field needs no Save.
            OnPropertyChanged(nameof(SelectedAction));
        }
    }

    public BackupSettingsViewModel()
    {
        // A parameterless instance has zero in both range-checked fields, so validation reports
        // errors until Load supplies values.
        ValidateAllProperties();
    }

    public BackupSettingsViewModel(BackupSettingsConfig config) : this()
    {
        Load(config);
    }

    /// <summary>
    /// 从配置实例加载（本模块不依赖具体的单例/工厂）。
    /// </summary>
    public void Load(BackupSettingsConfig config)
    {
        _config = config;
        // With a null config the defaults are shown: enabled, the config class's default interval
        // and one kept file. SelectedAction then reports Ignore.
        LocalBackupEnabled = _config?.LocalBackupEnabled ?? true;
        LocalBackupIntervalMinutes = _config?.LocalBackupIntervalMinutes ?? BackupSettingsConfig.DefaultLocalBackupIntervalMinutes;
        KeepLastLocalFileCount = _config?.KeepLastLocalFileCount ?? 1;
        OnPropertyChanged(nameof(SelectedAction));
        ValidateAllProperties();
    }

    /// <summary>
    /// 保存到配置实例
    /// </summary>
    public void Save()
    {
        if (_config == null)
        {
            return;
        }
        _config.LocalBackupEnabled = LocalBackupEnabled;
        _config.LocalBackupIntervalMinutes = BackupSettingsConfig.NormalizeInterval(LocalBackupIntervalMinutes);
        _config.KeepLastLocalFileCount = KeepLastLocalFileCount;
    }

    partial void OnLocalBackupIntervalMinutesChanged(int value)
    {
        // During Load the config already holds the same interval, so this returns early and the
        // config isn't rewritten.
        if (_config == null || _config.LocalBackupIntervalMinutes == value)
        {
            return;
        }
        _config.LocalBackupIntervalMinutes = BackupSettingsConfig.NormalizeInterval(value);
    }
}
