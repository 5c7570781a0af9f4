/*
 * Shows the backup settings window bound to the given view model. A help button is added only when
 * help text is supplied, and it opens that text in a message dialog owned by this window.
 */
using SoldaTor.CAD.Kit.Utils;
using SoldaTor.CAD.Kit.UI;
using SoldaTor.CAD.Kit.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace SoldaTor.CAD.Kit.Views;

/// <summary>
/// 备份设置视图
/// </summary>
public partial class BackupSettingsView : LtCadWindow
{
    public BackupSettingsView(BackupSettingsViewModel vm)
        : this(vm, string.Empty)
    {
    }

    public BackupSettingsView(BackupSettingsViewModel vm, string helpText)
    {
        AcadSubWindowUtils.SetTheme(this);
        InitializeComponent();
        DataContext = vm;

        // Blank or whitespace help text leaves the button as the XAML defines it, with no click
        // handler.
        if (!string.IsNullOrWhiteSpace(helpText))
        {
            HelpButton.Visibility = Visibility.Visible;
            HelpButton.Click += (_, _) =>
            {
                TaskDialogUtils.ShowMessage("备份设置帮助", helpText, this);
            };
        }
    }
}
