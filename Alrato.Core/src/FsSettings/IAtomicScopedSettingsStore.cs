namespace Alrato.Core.FsSettings
{
    /// <summary>
    /// 支持原子“读取-修改-保存”的作用域设置存取接口。
    /// </summary>
    public interface IAtomicScopedSettingsStore : IScopedSettingsStore
    {
        /// <summary>
        /// Reads the section, passes it (default when absent) to update and saves the result as one
        /// step; returns the saved value.
        /// </summary>
        T UpdateSection<T>(SettingsScope scope, string sectionKey, Func<T, T> update, string projectRoot = null);
    }
}
