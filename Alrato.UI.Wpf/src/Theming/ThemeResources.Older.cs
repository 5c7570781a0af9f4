/*
 * Builds pack-style component URIs for this assembly's theme dictionaries, loads them, and
 * recognizes an already-merged light or dark theme dictionary.
 */
using System;
using System.Windows;

namespace Alrato.UI.Wpf.Theming;
public static class ThemeResources
{
    public static readonly Uri Generic = Create("Generic.xaml");
    public static readonly Uri Light = Create("Theme.Light.xaml");
    public static readonly Uri Dark = Create("Theme.Dark.xaml");

    public static ResourceDictionary LoadGeneric() => Load(Generic);
    public static ResourceDictionary LoadTheme(ThemeVariant variant) => Load(variant == ThemeVariant.Dark ? Dark : Light);
    /// <summary>
    /// A dictionary counts as a theme when it defines the variant marker key, or when its Source
    /// path ends in one of the two theme file names, compared case-insensitively.
    /// </summary>
    internal static bool IsThemeDictionary(ResourceDictionary dictionary)
    {
        foreach (var key in dictionary.Keys)
        {
            if (Equals(key, "Alrato.UI.Theme.Variant")) return true;
        }

        var source = dictionary.Source?.OriginalString;
        if (source is null) return false;
        return source.EndsWith("/Theme.Light.xaml", StringComparison.OrdinalIgnoreCase) ||
            source.EndsWith("/Theme.Dark.xaml", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Theme files live under Themes/ in the Alrato.UI.Wpf assembly.
    /// </summary>
    private static Uri Create(string fileName) => CreateComponentUri("Alrato.UI.Wpf", "Themes/" + fileName);

    /// <summary>
    /// For example, ("Alrato.UI.Wpf", "Themes/Generic.xaml") gives
    /// "/Alrato.UI.Wpf;component/Themes/Generic.xaml".
    /// </summary>
    public static Uri CreateComponentUri(string assemblyName, string resourcePath) =>
        new("/" + assemblyName + ";component/" + resourcePath, UriKind.Relative);

    /// <summary>
    /// Throws an InvalidCastException if the component's root is not a ResourceDictionary.
    /// </summary>
    public static ResourceDictionary Load(Uri componentUri) => (ResourceDictionary)Application.LoadComponent(componentUri);
}
