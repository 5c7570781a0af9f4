/*
 * Per-user application settings persisted through PersistenceManager.Tracker. The constructor
 * first lists the properties to persist, then tracks this instance, and only after that fills in
 * defaults for the three nested settings that are still null, saving after each one. Save writes
 * the listed properties through the same tracker.
 */
namespace Alrato.Core.FsSettings
{
    public sealed class UserSettings
    {
        /// <summary>
        /// Both start as empty strings rather than null.
        /// </summary>
        public string HomeCadVersionCode { get; set; } = string.Empty;
        public string HomeCadProductType { get; set; } = string.Empty;

        public UserSettings()
        {
            // A property left out of this list is not part of the tracked set.
            PersistenceManager.Tracker.Configure<UserSettings>()
             .Properties(u => new
             {
                 u.AccessToken,
                 u.RefreshToken,
                 u.CurrentLoginSource,
                 u.QqNumber,
                 u.QqGroupNumber,
                 u.QqGroupName,
                 u.IsDebugModeEnabled,
                 u.ThemeMode,
                 u.CloseBehavior,
                 u.RememberAccount,
                 u.SavedAccount,
                 u.SavedPasswordEncrypted,
                 u.HomeCadVersionCode,
                 u.HomeCadProductType,
                 u.DwgFileSyncSetting,
                 u.PluginMenuSettings,
                 u.JieDianLayerSetting,
                 u.PanelTextAvoidanceSetting
             });
            // Tracking must follow configuration and come before the null checks below, so
            // defaults are applied only to values still missing at that point.
            PersistenceManager.Tracker.Track(this);
            if (DwgFileSyncSetting == null)
            {
                // Defaults for file sync: 900 seconds is a 15-minute backup interval, and 5 local
                // files are kept.
                DwgFileSyncSetting = new DwgFileSyncSetting()
                {
                    IsUseCurrentFileDir = true,
                    IsInUseUploadEnabled = false,
                    IsLocalBackupEnable = false,
                    LocalBackupIntervalSecond = 900,
                    KeepLastLocalFileCount = 5,
                };
                // Each default is saved as soon as it is created, so one construction may persist
                // up to three times.
                Save();
            }

            if (JieDianLayerSetting == null)
            {
                JieDianLayerSetting = new JieDianLineLayerSetting();
                JieDianLayerSetting.ResetToDefault();
                Save();
            }

            if (PanelTextAvoidanceSetting == null)
            {
                PanelTextAvoidanceSetting = new PanelTextAvoidanceSetting();
                PanelTextAvoidanceSetting.ResetToDefault();
                Save();
            }
        }

        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }

        public LoginSource CurrentLoginSource { get; set; }
        public string QqNumber { get; set; }
        public string QqGroupNumber { get; set; }
        public string QqGroupName { get; set; }

        public bool IsDebugModeEnabled { get; set; }

        /// <summary>
        /// 主题模式：0=浅色 1=深色 2=跟随系统
        /// </summary>
        public int ThemeMode { get; set; }

        /// <summary>
        /// 关闭按钮行为：0=未设置(弹窗) 1=最小化到托盘 2=退出
        /// </summary>
        public int CloseBehavior { get; set; }

        /// <summary>是否记住账号（Remember Me）</summary>
        public bool RememberAccount { get; set; }

        /// <summary>记住的用户名</summary>
        public string SavedAccount { get; set; }

        /// <summary>保存的密码（DPAPI 加密后的 Base64）</summary>
        public string SavedPasswordEncrypted { get; set; }
        public DwgFileSyncSetting DwgFileSyncSetting { get; set; }

        /// <summary>
        /// 插件菜单设置
        /// </summary>
        public PluginMenuSettings PluginMenuSettings { get; set; }

        public JieDianLineLayerSetting JieDianLayerSetting { get; set; }

        /// <summary>
        /// 面板局部文字避让参数设置
        /// </summary>
        public PanelTextAvoidanceSetting PanelTextAvoidanceSetting { get; set; }

        /// <summary>
        /// Persists through the same tracker that was configured and given this instance in the
        /// constructor.
        /// </summary>
        public void Save() => PersistenceManager.Tracker.Persist(this);
    }
}
