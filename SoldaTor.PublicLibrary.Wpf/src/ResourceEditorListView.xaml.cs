/*
 * Code-behind for the list editor control; it only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace SoldaTor.PublicLibrary.Wpf;

public partial class ResourceEditorListView : UserControl
{
    public ResourceEditorListView() => InitializeComponent();
}
