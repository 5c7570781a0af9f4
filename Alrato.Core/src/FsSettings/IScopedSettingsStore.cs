namespace Alrato.Core.FsSettings
{
    /// <summary>
    /// 按作用域（工程/用户/机器）读取并保存设置的统一存取接口。
    /// </summary>
    public interface IScopedSettingsStore
    {
        /// <summary>
        /// 按作用域读取指定片段。
        /// </summary>
        T LoadSection<T>(SettingsScope scope, string sectionKey, string? projectRoot = null);

        /// <summary>
        /// 按作用域保存指定片段。
        /// </summary>
        void SaveSection<T>(SettingsScope scope, string sectionKey, T value, string? projectRoot = null);
    }
}
