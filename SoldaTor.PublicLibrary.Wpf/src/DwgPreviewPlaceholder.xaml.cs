/*
 * A user control that adds no behavior beyond building its content in its constructor.
 */
using System.Windows.Controls;

namespace SoldaTor.PublicLibrary.Wpf;

public partial class DwgPreviewPlaceholder : UserControl
{
    public DwgPreviewPlaceholder()
    {
        InitializeComponent();
    }
}
