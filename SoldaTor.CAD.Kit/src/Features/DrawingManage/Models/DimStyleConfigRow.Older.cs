/*
 * Observable row for one dimension style setting, holding its style name, default flag and
 * template path, plus three status fields shown beside the path. Any change to TemplatePath reruns
 * CheckFileExists, which sets the status text, color and tooltip to one of three states: not set,
 * file found, or file missing.
 */
using System.IO;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SoldaTor.CAD.Kit.Features.DrawingManage.Models;

public partial class DimStyleConfigRow : ObservableObject
{
    [ObservableProperty]
    private string _templatePath = string.Empty;

    [ObservableProperty]
    private string _fileStatus = "-";

    [ObservableProperty]
    private Brush _statusColor = Brushes.Gray;

    [ObservableProperty]
    private string _statusTooltip = "未设置路径";

    [ObservableProperty]
    private bool _isDefault;

    [ObservableProperty]
    private string _styleName = string.Empty;

    /// <summary>
    ///  存在性
    /// </summary>
    public void CheckFileExists()
    {
        if (string.IsNullOrWhiteSpace(TemplatePath))
        {
            FileStatus = "-";
            StatusColor = Brushes.Gray;
            StatusTooltip = "未设置路径";
            return;
        }

        // File.Exists returns false for a directory path or one that cannot be accessed, so such
        // paths show as missing.
        if (File.Exists(TemplatePath))
        {
            FileStatus = "✔";
            StatusColor = Brushes.Green;
            StatusTooltip = "模板文件存在";
        }
        else
        {
            FileStatus = "❌";
            StatusColor = Brushes.Red;
            StatusTooltip = $"模板文件不存在：{TemplatePath}";
        }
    }

    partial void OnTemplatePathChanged(string value)
    {
        CheckFileExists();
    }
}
