/*
 * Carries the settings file path and the window title for a statistics panel. CreateDefault points
 * to a JSON file under the roaming application-data folder.
 */
namespace Alrato.CAD.Kit.Statistics.Quantities.Models;

/// <summary>创建图形内打开的统计面板时使用的宿主专属事实。</summary>
/// <remarks>不在这里放图名、坐标或业务选项；这些事实会随工作卡、模型或文字被携带。</remarks>
public sealed class StatisticsManagerOptions
{
    /// <summary>创建面板入口需要知道的参数。</summary>
    /// <param name="settingsFile">当前 CAD 进程使用的统计设置文件。</param>
    /// <param name="title">面板窗口标题。</param>
    /// <exception cref="ArgumentException">设置文件为空时失败。</exception>
    public StatisticsManagerOptions(string settingsFile, string title = "几何统计与标记")
    {
        // Null, empty and whitespace-only paths are rejected before the path is resolved.
        if (string.IsNullOrWhiteSpace(settingsFile))
            throw new ArgumentException("请指定统计设置文件。");
        // A relative path is resolved against the current working directory now, so a later
        // directory change does not move the file.
        this.SettingsFile = Path.GetFullPath(settingsFile);
        this.Title = title;
    }
    /// <summary>当前 CAD 进程使用的配置文件路径。</summary>
    public string SettingsFile { get; }
    /// <summary>面板窗口标题。</summary>
    public string Title { get; }

    /// <summary>创建不携带图纸业务事实的默认宿主配置。</summary>
    public static StatisticsManagerOptions CreateDefault() => new(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Alrato.CAD.Kit", "Statistics", "Settings.json"),
        "几何统计与标记");
}
