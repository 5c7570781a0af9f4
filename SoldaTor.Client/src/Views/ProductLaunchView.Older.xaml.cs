/*
 * Code-behind for a user control that only loads its XAML and has no logic of its own.
 */
using System.Windows.Controls;

namespace SoldaTor.Client.Views;

public partial class ProductLaunchView : UserControl
{
    public ProductLaunchView()
    {
        InitializeComponent();
    }
}
