/*
 * Switches light and dark themes in either the application's resources or one element's resources.
 * Each call first sets or inserts a WPF UI ThemesDictionary, then swaps in this library's own
 * theme dictionary. Current holds a single variant shared by every Apply call, and ThemeChanged
 * fires only when a call changes it.
 */
namespace Alrato.UI.Wpf.Theming;
using System;
using System.Windows;

public sealed class ThemeService : IThemeService
{
    public ThemeVariant Current { get; private set; } = ThemeVariant.Light;

    public event EventHandler<ThemeChangedEventArgs>? ThemeChanged;

    public void Apply(Application application, ThemeVariant variant)
    {
        if (application is null) throw new ArgumentNullException(nameof(application));
        EnsureScopedWpfUiTheme(application.Resources, variant);
        ApplyResources(application.Resources, variant);
    }

    public void Apply(FrameworkElement scope, ThemeVariant variant)
    {
        if (scope is null) throw new ArgumentNullException(nameof(scope));
        EnsureScopedWpfUiTheme(scope.Resources, variant);
        ApplyResources(scope.Resources, variant);
    }

    /// <summary>
    /// Reuses the slot of the first top-level theme dictionary so its merge position is kept. When
    /// none exists, the theme is appended, which gives it the highest precedence among merged
    /// dictionaries.
    /// </summary>
    private void ApplyResources(ResourceDictionary resources, ThemeVariant variant)
    {
        var previous = Current;
        var themeResources = ThemeResources.LoadTheme(variant);
        if (!ReplaceThemeDictionary(resources, themeResources)) resources.MergedDictionaries.Add(themeResources);
        Current = variant;
        // Reapplying the same variant still reloads the resources but raises no event.
        if (previous != variant) ThemeChanged?.Invoke(this, new ThemeChangedEventArgs(previous, variant));
    }
    private static void EnsureScopedWpfUiTheme(ResourceDictionary resources,
        ThemeVariant variant)
    {
        // An existing ThemesDictionary is updated in place. Otherwise one is inserted at index 0,
        // the lowest-precedence merged slot.
        if (!ApplyScopedWpfUiTheme(resources, variant))
            resources.MergedDictionaries.Insert(0, new global::Wpf.Ui.Markup.ThemesDictionary
            { Theme = variant == ThemeVariant.Dark ? global::Wpf.Ui.Appearance.ApplicationTheme.Dark : global::Wpf.Ui.Appearance.ApplicationTheme.Light });
    }

    /// <summary>
    /// Depth-first search through nested merged dictionaries. Only the first ThemesDictionary found
    /// is changed.
    /// </summary>
    private static bool ApplyScopedWpfUiTheme(ResourceDictionary resources, ThemeVariant variant)
    {
        foreach (var dictionary in resources.MergedDictionaries)
        {
            if (dictionary is global::Wpf.Ui.Markup.ThemesDictionary themesDictionary)
            {
                themesDictionary.Theme = variant == ThemeVariant.Dark
                    ? global::Wpf.Ui.Appearance.ApplicationTheme.Dark
                    : global::Wpf.Ui.Appearance.ApplicationTheme.Light;
                return true;
            }
            if (ApplyScopedWpfUiTheme(dictionary, variant)) return true;
        }
        return false;
    }

    /// <summary>
    /// Searches only the top level of merged dictionaries and replaces just the first match.
    /// </summary>
    private static bool ReplaceThemeDictionary(ResourceDictionary resources, ResourceDictionary replacement)
    {
        for (var index = 0; index < resources.MergedDictionaries.Count; index++)
        {
            var dictionary = resources.MergedDictionaries[index];
            if (!ThemeResources.IsThemeDictionary(dictionary)) continue;
            resources.MergedDictionaries[index] = replacement;
            return true;
        }
        return false;
    }
}
