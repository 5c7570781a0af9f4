/*
 * Loads the list view's XAML and adds no behavior of its own.
 */
using System.Windows.Controls;

namespace SoldaTor.PublicLibrary.Wpf;

public partial class ResourceEditorListView : UserControl
{
    public ResourceEditorListView() => InitializeComponent();
}
