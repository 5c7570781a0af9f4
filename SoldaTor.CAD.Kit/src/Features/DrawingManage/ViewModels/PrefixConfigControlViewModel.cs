/*
 * Edits a list of prefix configuration items and keeps it apart from the stored configuration. The
 * constructor loads the stored configuration. It keeps a clone as a snapshot and fills PrefixItems
 * with further clones, each wired so that any property change sets HasChanges. Saving writes
 * clones of the current items on a background thread and then refreshes the snapshot. Reset
 * rebuilds the list from the snapshot, and restore-defaults rebuilds it from the built-in
 * defaults. IsSaving and HasChanges drive which commands are enabled.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoldaTor.CAD.Kit.Features.DrawingManage.Models;
using SoldaTor.CAD.Kit.Utils;
using Serilog;
using System;

namespace SoldaTor.CAD.Kit.Features.DrawingManage.ViewModels
{
    /// <summary>
    /// 前缀配置控件 ViewModel
    /// </summary>
    public partial class PrefixConfigControlViewModel : ObservableObject
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Snapshot of the last loaded or saved configuration, used by ResetConfig; it stays null
        /// if loading throws, and then reset does nothing.
        /// </summary>
        private PrefixConfig? _originalConfig;

        /// <summary>
        /// 前缀配置项列表
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<PrefixConfigItem> _prefixItems = new();

        /// <summary>
        /// 是否有未保存的修改
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(SaveConfigCommand))]
        private bool _hasChanges;

        /// <summary>
        /// 是否正在保存
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(SaveConfigCommand))]
        [NotifyCanExecuteChangedFor(nameof(ResetConfigCommand))]
        [NotifyCanExecuteChangedFor(nameof(RestoreDefaultsCommand))]
        private bool _isSaving;

        /// <summary>
        /// 构造函数
        /// </summary>
        public PrefixConfigControlViewModel()
        {
            _logger = Serilog.Log.ForContext<PrefixConfigControlViewModel>();
            // A load failure is logged and shown, and leaves PrefixItems empty.
            LoadConfig();
        }

        /// <summary>
        /// 加载配置
        /// </summary>
        private void LoadConfig()
        {
            try
            {
                var config = PrefixConfigManager.LoadConfig();
                // The snapshot is cloned separately, so editing the working items never alters
                // what reset restores.
                _originalConfig = config.Clone();
                
                PrefixItems.Clear();
                foreach (var item in config.Items)
                {
                    var itemCopy = item.Clone();
                    // 监听属性变化
                    itemCopy.PropertyChanged += (s, e) => HasChanges = true;
                    PrefixItems.Add(itemCopy);
                }
                
                // Clears the flag so a freshly loaded list counts as unchanged and Save stays
                // disabled.
                HasChanges = false;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "加载前缀配置失败");
                TaskDialogUtils.ShowError("加载前缀配置失败", ex);
            }
        }

        /// <summary>
        /// 保存配置命令
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanSaveConfig))]
        private async System.Threading.Tasks.Task SaveConfig()
        {
            IsSaving = true;
            try
            {
                // Items are cloned before the background save, so edits made while saving do not
                // change what gets written.
                var config = new PrefixConfig
                {
                    Items = PrefixItems.Select(item => item.Clone()).ToList()
                };

                // 在后台线程保存，避免阻塞 UI
                await System.Threading.Tasks.Task.Run(() =>
                {
                    PrefixConfigManager.SaveConfig(config);
                });

                // Reached only if the save succeeded; on an exception the old snapshot and
                // HasChanges are kept, so Save remains available.
                _originalConfig = config.Clone();
                HasChanges = false;

                TaskDialogUtils.ShowMessage("成功", "前缀配置已保存");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "保存前缀配置失败");
                TaskDialogUtils.ShowError("保存前缀配置失败", ex);
            }
            finally
            {
                // Runs on success and failure alike, and through the attributes on _isSaving it
                // re-enables the commands.
                IsSaving = false;
            }
        }

        /// <summary>
        /// 是否可以保存配置
        /// </summary>
        private bool CanSaveConfig()
        {
            // For example, with unsaved edits and no save running this returns true; while a save
            // runs it returns false whatever HasChanges is.
            return HasChanges && !IsSaving;
        }

        /// <summary>
        /// 重置命令
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanEditConfig))]
        private void ResetConfig()
        {
            if (_originalConfig != null)
            {
                PrefixItems.Clear();
                foreach (var item in _originalConfig.Items)
                {
                    var itemCopy = item.Clone();
                    itemCopy.PropertyChanged += (s, e) => HasChanges = true;
                    PrefixItems.Add(itemCopy);
                }
                HasChanges = false;
            }
        }

        /// <summary>
        /// 恢复默认命令
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanEditConfig))]
        private void RestoreDefaults()
        {
            var defaultConfig = PrefixConfig.CreateDefault();
            PrefixItems.Clear();
            foreach (var item in defaultConfig.Items)
            {
                var itemCopy = item.Clone();
                itemCopy.PropertyChanged += (s, e) => HasChanges = true;
                PrefixItems.Add(itemCopy);
            }
            // Unlike reset, this marks the list dirty, because the defaults are not yet stored and
            // Save must become available.
            HasChanges = true;
        }

        /// <summary>
        /// 当前是否可编辑
        /// </summary>
        private bool CanEditConfig()
        {
            // Reset and restore-defaults are blocked during a save so the list is not replaced
            // while it is being written.
            return !IsSaving;
        }
    }
}
