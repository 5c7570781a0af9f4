/*
 * Builds the URIs of the LT style and theme dictionaries once, in static fields, and loads them
 * through the shared ThemeResources helper. LtThemeService calls LoadTheme when it swaps the LT
 * colour dictionary.
 */
using System;
using System.Windows;

namespace SoldaTor.UI.Wpf.Theming;

/// <summary>LT WPF 共用樣式與主題資源載入工具。</summary>
public static class LtThemeResources
{
    /// <summary>共用標準樣式資源。</summary>
    public static readonly Uri Generic = CreateComponentUri("SoldaTor.UI.Wpf", "Themes/Generic.xaml");

    /// <summary>淺色主題資源。</summary>
    public static readonly Uri Light = CreateComponentUri("SoldaTor.UI.Wpf", "Themes/LtTheme.Light.xaml");

    /// <summary>深色主題資源。</summary>
    public static readonly Uri Dark = CreateComponentUri("SoldaTor.UI.Wpf", "Themes/LtTheme.Dark.xaml");

    /// <summary>載入 LT 標準樣式資源。</summary>
    /// <returns>標準樣式資源字典。</returns>
    public static ResourceDictionary LoadGeneric()
    {
        // Goes through Load, the same path every dictionary loaded here takes.
        return Load(Generic);
    }

    /// <summary>載入指定 LT 主題資源。</summary>
    /// <param name="variant">主題變體。</param>
    /// <returns>主題資源字典。</returns>
    public static ResourceDictionary LoadTheme(LtThemeVariant variant)
    {
        // Any value other than Dark falls back to Light, including an undefined cast such as
        // (LtThemeVariant)5.
        return Load(variant == LtThemeVariant.Dark ? Dark : Light);
    }

    internal static bool IsThemeDictionary(ResourceDictionary dictionary)
    {
        return Alrato.UI.Wpf.Theming.ThemeResources.IsThemeDictionary(dictionary);
    }

    /// <summary>建立指定組件資源 URI。</summary>
    /// <param name="assemblyName">組件名稱。</param>
    /// <param name="resourcePath">資源路徑。</param>
    /// <returns>組件資源 URI。</returns>
    public static Uri CreateComponentUri(string assemblyName, string resourcePath)
    {
        // The static URI fields call this during type initialization, so an exception here
        // surfaces as a TypeInitializationException on first use of the class.
        return Alrato.UI.Wpf.Theming.ThemeResources.CreateComponentUri(assemblyName, resourcePath);
    }

    /// <summary>載入指定 URI 的資源字典。</summary>
    /// <param name="componentUri">組件資源 URI。</param>
    /// <returns>資源字典。</returns>
    public static ResourceDictionary Load(Uri componentUri)
    {
        // Both LoadGeneric and LoadTheme come through here, so a change to how dictionaries load
        // applies to both.
        return Alrato.UI.Wpf.Theming.ThemeResources.Load(componentUri);
    }
}
