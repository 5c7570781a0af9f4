/*
 * Shows the shortcut settings. While the view model is recording, each key press is passed to it
 * from the window's tunnelling PreviewKeyDown, which runs before the focused control sees the key.
 */
using SoldaTor.CAD.Kit.ViewModels;
using System.Windows;
using SoldaTor.CAD.Kit.Utils;
using SoldaTor.CAD.Kit.UI;
using System.Windows.Input;

namespace SoldaTor.CAD.Kit.Views;

/// <summary>
/// ShortcutSettingsView.xaml 的交互逻辑
/// </summary>
public partial class ShortcutSettingsView : LtCadWindow
{
    public ShortcutSettingsView(ShortcutSettingsViewModel viewModel)
    {
        // 必须在 InitializeComponent 之前设置，确保 DynamicResource 绑定生效
        AcadSubWindowUtils.SetTheme(this);
        InitializeComponent();
        DataContext = viewModel;

        PreviewKeyDown += OnPreviewKeyDown;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // When not recording, keys reach the controls as usual.
        if (DataContext is ShortcutSettingsViewModel viewModel && viewModel.IsRecording)
        {
            viewModel.HandleKeyDown(e);
        }
    }
}
