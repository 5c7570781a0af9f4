using System;
using System.Windows;

namespace Alrato.UI.Wpf.Xceed.Controls;

/// <summary>
/// The toolkit property grid carrying the Alrato resources its callers look up on it
/// ("Alrato.UI.Xceed.*"), so they resolve before the grid is placed in a window.
/// </summary>
public class FsXceedPropertyGrid : Alrato.UI.Wpf.Toolkit.PropertyGrid.PropertyGrid
{
    private static readonly Uri ResourcesUri =
        new("/Alrato.UI.Wpf.Toolkit;component/Themes/Xceed.xaml", UriKind.Relative);

    public FsXceedPropertyGrid()
    {
        Resources.MergedDictionaries.Add((ResourceDictionary)Application.LoadComponent(ResourcesUri));
    }
}
