/*
 * Code-behind for the prefix settings control; it only applies the AutoCAD sub-window theme and
 * loads its XAML.
 */
using System.Windows.Controls;
using SoldaTor.CAD.Kit.Utils;

namespace SoldaTor.CAD.Kit.Features.DrawingManage.Controls;

/// <summary> 前缀配置控件 </summary>
public partial class PrefixConfigControl
{
    public PrefixConfigControl()
    {
        AcadSubWindowUtils.SetTheme(this);
        InitializeComponent();
    }
}
