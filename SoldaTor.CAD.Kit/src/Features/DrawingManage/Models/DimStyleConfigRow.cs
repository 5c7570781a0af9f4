/*
 * Holds one dimension style row whose status fields follow its template path. Each TemplatePath
 * change runs CheckFileExists. That method sets the status mark, brush and tooltip together, so
 * the three always describe the same state.
 */
using System.IO;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SoldaTor.CAD.Kit.Features.DrawingManage.Models;

/// <summary>
///     标注样式配置行（独立类，不依赖 WPF DataGrid 命名约定）
/// </summary>
public partial class DimStyleConfigRow : ObservableObject
{
    /// <summary>
    ///     文件存在状态：✔ 存在，❌ 不存在，- 未设置
    /// </summary>
    [ObservableProperty] private string _fileStatus = "-";

    /// <summary>
    ///     是否为默认样式（单选）
    /// </summary>
    [ObservableProperty] private bool _isDefault;

    /// <summary>
    ///     状态颜色（绿色/红色/灰色）
    /// </summary>
    [ObservableProperty] private Brush _statusColor = Brushes.Gray;

    /// <summary>
    ///     状态 Tooltip 提示
    /// </summary>
    [ObservableProperty] private string _statusTooltip = "未设置路径";

    /// <summary>
    ///     样式名称
    /// </summary>
    [ObservableProperty] private string _styleName = string.Empty;

    /// <summary>
    ///     模板文件路径，修改后自动检查文件是否存在
    /// </summary>
    [ObservableProperty] private string _templatePath = string.Empty;

    /// <summary>
    /// The generated setter calls this only when the value actually differs. Re-selecting the same
    /// path does not recheck, though CheckFileExists is public and can be called directly.
    /// </summary>
    partial void OnTemplatePathChanged(string value)
    {
        this.CheckFileExists();
    }

    /// <summary>
    ///     检查模板文件是否存在，更新状态和颜色。
    /// </summary>
    public void CheckFileExists()
    {
        // A path of only spaces counts as unset and gets the grey "-" state.
        if (string.IsNullOrWhiteSpace(this.TemplatePath))
        {
            this.FileStatus = "-";
            this.StatusColor = Brushes.Gray;
            this.StatusTooltip = "未设置路径";
            return;
        }

        // File.Exists returns false instead of throwing for a folder or malformed path. Those
        // cases show the red state with the path in the tooltip.
        if (File.Exists(this.TemplatePath))
        {
            this.FileStatus = "✔";
            this.StatusColor = Brushes.Green;
            this.StatusTooltip = "模板文件存在";
        }
        else
        {
            this.FileStatus = "❌";
            this.StatusColor = Brushes.Red;
            this.StatusTooltip = $"模板文件不存在：{this.TemplatePath}";
        }
    }
}
