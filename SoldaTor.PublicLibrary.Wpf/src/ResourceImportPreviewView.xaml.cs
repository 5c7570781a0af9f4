using System.Windows.Controls;

namespace SoldaTor.PublicLibrary.Wpf;

/// <summary>
/// Import preview for CAD, Revit, and panel resources.
/// </summary>
public partial class ResourceImportPreviewView : UserControl
{
    /// <summary>
    /// Only loads the XAML; this view keeps no state of its own.
    /// </summary>
    public ResourceImportPreviewView() => InitializeComponent();
}
