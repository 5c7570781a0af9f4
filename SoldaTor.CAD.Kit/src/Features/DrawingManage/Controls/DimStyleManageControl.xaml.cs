/*
 * Code-behind for the dimension style grid, handling two row-level clicks. A click on a row's
 * default radio button is passed to the view model's SetDefaultCommand instead of changing the
 * button itself. A template browse button opens a file dialog and writes the chosen file to the
 * row's TemplatePath. Each handler reads its row from the sender's DataContext and does nothing
 * when that is not a DimStyleConfigRow.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using SoldaTor.CAD.Kit.Features.DrawingManage.Models;
using SoldaTor.CAD.Kit.Features.DrawingManage.ViewModels;
using SoldaTor.CAD.Kit.UI;
using Microsoft.Win32;
using Serilog;

namespace SoldaTor.CAD.Kit.Features.DrawingManage.Controls
{
    public partial class DimStyleManageControl : LtCadContentControl
    {
        public DimStyleManageControl()
        {
            Utils.AcadSubWindowUtils.SetTheme(this);
            this.InitializeComponent();
        }

        /// <summary>
        /// 用户主动切换默认选中：只允许从非 Default 切到 Default（用户不能主动取消）
        /// </summary>
        private void DefaultStyleRadio_Checked(object sender, RoutedEventArgs e)
        {
            // A row that is already default returns here, so checking it again does nothing.
            if (sender is not RadioButton rb ||
                rb.DataContext is not DimStyleConfigRow row ||
                row.IsDefault) return;

            if (DataContext is not DimStyleManageControlViewModel vm) return;
            
            // The click has already checked the button. It is reset so its state comes only from
            // what SetDefaultCommand does to the rows, and SetCurrentValue keeps any binding in
            // place.
            rb.SetCurrentValue(ToggleButton.IsCheckedProperty, false);

            vm.SetDefaultCommand.Execute(row);
        }

        /// <summary>
        /// 选择模板文件
        /// </summary>
        private void SelectTemplateFile(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement element ||
                element.DataContext is not DimStyleConfigRow row) return;

            var dialog = new OpenFileDialog
            {
                Title = "选择模板文件",
                Filter = "AutoCAD模板文件 (*.dwt)|*.dwt|AutoCAD图形 (*.dwg)|*.dwg|所有文件 (*.*)|*.*",
                DefaultExt = ".dwt",
                CheckFileExists = true
            };

            // When the row already has a path, the dialog opens in that file's folder if the
            // folder still exists.
            if (!string.IsNullOrWhiteSpace(row.TemplatePath))
            {
                try
                {
                    string? dir = System.IO.Path.GetDirectoryName(row.TemplatePath);
                    if (!string.IsNullOrEmpty(dir) && System.IO.Directory.Exists(dir))
                    {
                        dialog.InitialDirectory = dir;
                    }
                }
                catch (Exception ex)
                {
                    // A path that cannot be parsed is only logged, and the dialog opens in its
                    // default folder.
                    Log.Debug(ex, "无法定位标注模板的初始目录");
                }
            }

            // When the control sits in a window, the dialog is modal to that window; otherwise it
            // opens without an owner.
            Window? owner = Window.GetWindow(this);
            bool? result = owner is null
                ? dialog.ShowDialog()
                : dialog.ShowDialog(owner);

            if (result == true)
            {
                // This setter runs the row's file check, so the status mark and colour update at
                // once. Cancelling leaves the path unchanged.
                row.TemplatePath = dialog.FileName;
            }
        }
    }
}
