/*
 * Code-behind for a WPF control that applies the AutoCAD sub-window theme and lets a double-click
 * on a template path cell choose a file through an open-file dialog. The chosen path is written
 * straight onto the row's TemplatePath, which makes that row rerun its file existence check.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SoldaTor.CAD.Kit.Features.DrawingManage.Models;
using SoldaTor.CAD.Kit.Utils;

namespace SoldaTor.CAD.Kit.Features.DrawingManage.Controls;

public partial class DimStyleManageControl
{
    public DimStyleManageControl()
    {
        AcadSubWindowUtils.SetTheme(this);
        InitializeComponent();
    }

    /// <summary>
    ///  双击模板路径单元格 → 打开文件选择对话框，选择后回写到绑定源。
    /// </summary>
    private void TemplatePathCell_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not TextBox textBox)
            return;
        if (textBox.DataContext is not DimStyleConfigRow row)
            return;

        var dlg = new OpenFileDialog
        {
            Title = "选择模板文件",
            Filter = "AutoCAD模板文件 (*.dwt)|*.dwt|AutoCAD图形 (*.dwg)|*.dwg|所有文件 (*.*)|*.*",
            DefaultExt = ".dwt",
            CheckFileExists = true
        };

        // 如果已有路径且文件夹存在，就以当前路径为初始目录
        if (!string.IsNullOrWhiteSpace(row.TemplatePath))
        {
            // Path.GetDirectoryName can throw on a malformed path; any such failure leaves the
            // dialog at its default folder.
            try
            {
                var dir = Path.GetDirectoryName(row.TemplatePath);
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                    dlg.InitialDirectory = dir;
            }
            catch
            {
                // ignore
            }
        }

        if (dlg.ShowDialog() == true)
        {
            row.TemplatePath = dlg.FileName;
        }
    }
}
