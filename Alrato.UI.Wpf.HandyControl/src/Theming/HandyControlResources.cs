/*
 * Loads this assembly's Themes/Generic.xaml into a resource dictionary; each call to LoadGeneric
 * builds a new instance rather than sharing one.
 */
using System;
using System.Windows;
 
namespace Alrato.UI.Wpf.HandyControl.Theming;
 
public static class HandyControlResources
{
    private static readonly Uri GenericResourceUri =
        new("/Alrato.UI.Wpf.HandyControl;component/Themes/Generic.xaml", UriKind.Relative);
 
    public static ResourceDictionary LoadGeneric()
    {
        return new ResourceDictionary
        {
            Source = GenericResourceUri
        };
    }
}
