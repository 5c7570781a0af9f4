using System;
using System.Windows;

namespace Alrato.UI.Wpf.Theming;

/// <summary>
/// Identifies the WPF UI resource dictionaries exposed by FsLib.
/// </summary>
public static class ThemeResources
{
    /// <summary>
    /// The component dictionary containing FsLib resource keys and control styles.
    /// </summary>
    public static readonly Uri Generic = Create("Generic.xaml");

    /// <summary>
    /// The FsLib Light semantic color dictionary.
    /// </summary>
    public static readonly Uri Light = Create("Theme.Light.xaml");

    /// <summary>
    /// The FsLib Dark semantic color dictionary.
    /// </summary>
    public static readonly Uri Dark = Create("Theme.Dark.xaml");

    /// <summary>
    /// Loads the FsLib Generic dictionary from the Alrato.UI.Wpf library.
    /// </summary>
    public static ResourceDictionary LoadGeneric()
    {
        return Load(Generic);
    }

    /// <summary>
    /// Loads the semantic color dictionary for the specified theme.
    /// </summary>
    public static ResourceDictionary LoadTheme(ThemeVariant variant)
    {
        // Any variant other than Dark loads the Light dictionary.
        return Load(variant == ThemeVariant.Dark ? Dark : Light);
    }

    /// <summary>
    /// A theme dictionary is recognised by the marker key among its own keys (not its merged ones).
    /// Failing that, it is recognised by a Source ending in either theme file name.
    /// </summary>
    internal static bool IsThemeDictionary(ResourceDictionary dictionary)
    {
        foreach (var key in dictionary.Keys)
            if (Equals(key, "Alrato.UI.Theme.Variant"))
                return true;

        var source = dictionary.Source?.OriginalString;
        return source is not null &&
            (source.EndsWith("/Theme.Light.xaml", StringComparison.OrdinalIgnoreCase) ||
             source.EndsWith("/Theme.Dark.xaml", StringComparison.OrdinalIgnoreCase));
    }

    private static Uri Create(string fileName)
    {
        // Example: "Theme.Dark.xaml" becomes "/Alrato.UI.Wpf;component/Themes/Theme.Dark.xaml",
        // which the suffix check in IsThemeDictionary matches.
        return CreateComponentUri("Alrato.UI.Wpf", $"Themes/{fileName}");
    }

    /// <summary>
    /// Creates a WPF component URI for FsLib resources by explicit assembly and path.
    /// </summary>
    public static Uri CreateComponentUri(string assemblyName, string resourcePath)
    {
        return new Uri($"/{assemblyName};component/{resourcePath}", UriKind.Relative);
    }

    /// <summary>
    /// Loads a resource dictionary by explicit component URI.
    /// </summary>
    public static ResourceDictionary Load(Uri componentUri)
    {
        // The cast throws if the component's root is not a ResourceDictionary.
        return (ResourceDictionary)Application.LoadComponent(componentUri);
    }
}
