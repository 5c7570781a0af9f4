namespace Alrato.Core.FsSettings;

/// <summary>
/// 作用域设置持久化异常。
/// </summary>
public sealed class ScopedSettingsPersistenceException : System.Exception
{
    /// <summary>
    /// 初始化持久化异常。
    /// </summary>
    /// <param name="operation">操作名称（读取或保存）。</param>
    /// <param name="filePath">目标设置文件路径。</param>
    /// <param name="innerException">底层异常。</param>
    public ScopedSettingsPersistenceException(string operation, string filePath, System.Exception innerException)
        : base($"{operation}作用域设置失败：{filePath}", innerException)
    {
        Operation = operation;
        FilePath = filePath;
    }

    /// <summary>
    /// 持久化操作类型（读取或保存）。
    /// </summary>
    public string Operation { get; }

    /// <summary>
    /// 目标设置文件路径。
    /// </summary>
    public string FilePath { get; }
}
