/*
 * Themed window for viewport navigation. It ties itself to the document lifecycle before its XAML
 * loads and exposes the bound view model through Vm.
 */
using SoldaTor.CAD.Kit.ViewModels;
using SoldaTor.CAD.Kit.Utils;
using System.Windows;
using System.Windows.Controls;
using SoldaTor.CAD.Kit.UI;

namespace SoldaTor.CAD.Kit.Views;

/// <summary>
/// ViewportNavigationView.xaml 的交互逻辑
/// </summary>
public partial class ViewportNavigationView : LtCadWindow
{
    public ViewportNavigationViewModel Vm { get; }

    public ViewportNavigationView(ViewportNavigationViewModel viewModel)
    {
        // 必须在 InitializeComponent 之前设置，确保 DynamicResource 绑定生效
        AcadSubWindowUtils.SetTheme(this);
        AcadSubWindowUtils.WithDocumentLifecycle(this);
        InitializeComponent();
        DataContext = viewModel;
        // Vm is the same instance as DataContext, typed for use from code-behind.
        Vm = viewModel;
    }
}
