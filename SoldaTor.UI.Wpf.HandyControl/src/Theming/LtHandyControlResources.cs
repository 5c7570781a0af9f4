/*
 * Loads the package's generic theme by pointing a ResourceDictionary at its component
 * Generic.xaml.
 */
using System;
using System.Windows;

namespace SoldaTor.UI.Wpf.HandyControl.Theming;

public static class LtHandyControlResources
{
    /// <summary>
    ///     Loads the generic theme.
    /// </summary>
    public static ResourceDictionary LoadGeneric()
    {
        // Each call builds and loads a new dictionary; nothing is cached.
        return new ResourceDictionary { Source = GenericResourceUri };
    }

    private static readonly Uri GenericResourceUri = new(
        "/SoldaTor.UI.Wpf.HandyControl;component/Themes/Generic.xaml",
        UriKind.Relative);
}
