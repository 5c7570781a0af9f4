/*
 * Hosts the feedback view model in a themed Kit window; the theme is applied before the XAML is
 * loaded.
 */
using SoldaTor.CAD.Kit.Utils;
using SoldaTor.CAD.Kit.UI;
using SoldaTor.CAD.Kit.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace SoldaTor.CAD.Kit.Views;

/// <summary>
/// FeedbackWindow.xaml 的交互逻辑
/// </summary>
public partial class FeedbackWindow : LtCadWindow
{
    public FeedbackWindow(FeedbackWindowViewModel viewModel)
    {
        AcadSubWindowUtils.SetTheme(this);
        InitializeComponent();
        DataContext = viewModel;
    }
}
