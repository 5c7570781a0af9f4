/*
 * A themed Window base class that merges the generic and window-specific theme dictionaries, takes
 * its style by resource key, and closes on Escape.
 */
using System;
using System.Windows;
using SoldaTor.UI.Wpf.Theming;

namespace SoldaTor.CAD.Kit.UI;

public class LtCadWindow : Window
{
    private static readonly Uri WindowResources = LtThemeResources.CreateComponentUri("SoldaTor.CAD.Kit", "Themes/LtCadWindow.xaml");

    public LtCadWindow()
    {
        Resources.MergedDictionaries.Add(LtThemeResources.LoadGeneric());
        // It is merged after the generic dictionary, so its keys take precedence when both define
        // the same key.
        Resources.MergedDictionaries.Add(LtThemeResources.Load(WindowResources));
        SetResourceReference(StyleProperty, "Lt.CadWindow");
        WindowInputLifecycle.Attach(this);
    }
}
