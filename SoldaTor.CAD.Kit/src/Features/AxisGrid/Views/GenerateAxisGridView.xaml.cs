/*
 * Hosts the axis grid dialog. It applies the AutoCAD sub-window theme before InitializeComponent,
 * then sets the given view model as both DataContext and Vm.
 */
using System.Windows;
using SoldaTor.CAD.Kit.Features.AxisGrid.ViewModels;
using SoldaTor.CAD.Kit.UI;
using SoldaTor.CAD.Kit.Utils;

namespace SoldaTor.CAD.Kit.Features.AxisGrid.Views;

/// <summary>
/// GenerateAxisGridView.xaml 的交互逻辑
/// </summary>
public partial class GenerateAxisGridView : LtCadWindow
{
    public GenerateAxisGridView(GenerateAxisGridViewModel vm)
    {
        AcadSubWindowUtils.SetTheme(this);
        
        InitializeComponent();
        
        DataContext = this.Vm = vm;
    }

    public GenerateAxisGridViewModel Vm { get; }
}
