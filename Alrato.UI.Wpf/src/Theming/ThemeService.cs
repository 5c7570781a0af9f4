/*
 * Switches a resource scope between the light and dark variants by updating two dictionaries in
 * order: first the Wpf.Ui ThemesDictionary, then the FsLib semantic color dictionary. Both Apply
 * overloads share this path and differ only in whose Resources they change. Current is a single
 * value for the whole service, so applying to different scopes overwrites it, and ThemeChanged
 * compares against whichever scope was applied last.
 */
using System;
using System.Windows;
using Wpf.Ui.Appearance;
using Wpf.Ui.Markup;

namespace Alrato.UI.Wpf.Theming;

/// <summary>
/// Applies the native FsLib theme to an application-level resource scope.
/// </summary>
public sealed class ThemeService : IThemeService
{
    /// <summary>
    /// Gets the active FsLib theme variant.
    /// </summary>
    public ThemeVariant Current { get; private set; } = ThemeVariant.Light;

    /// <summary>
    /// Raised after a theme change is applied and differs from the previous theme.
    /// </summary>
    public event EventHandler<ThemeChangedEventArgs>? ThemeChanged;

    /// <inheritdoc />
    public void Apply(Application application, ThemeVariant variant)
    {
        if (application is null)
            throw new ArgumentNullException(nameof(application));

        EnsureScopedWpfUiTheme(application.Resources, variant);
        ApplyResources(application.Resources, variant);
    }

    /// <inheritdoc />
    public void Apply(FrameworkElement scope, ThemeVariant variant)
    {
        if (scope is null)
            throw new ArgumentNullException(nameof(scope));

        EnsureScopedWpfUiTheme(scope.Resources, variant);
        ApplyResources(scope.Resources, variant);
    }

    private void ApplyResources(ResourceDictionary resources, ThemeVariant variant)
    {
        // Captured before the swap so the event can report the prior variant; Current only changes
        // after the dictionary is loaded.
        var previous = Current;
        var replacement = ThemeResources.LoadTheme(variant);

        // Only the first theme dictionary directly in MergedDictionaries is swapped, and it keeps
        // its position; nested ones are not searched. If none is found, the new one is appended,
        // where WPF lookup gives it precedence over earlier merged dictionaries.
        if (!ReplaceThemeDictionary(resources, replacement))
            resources.MergedDictionaries.Add(replacement);

        Current = variant;
        if (previous != variant)
            ThemeChanged?.Invoke(this, new ThemeChangedEventArgs(previous, variant));
    }

    private static void EnsureScopedWpfUiTheme(ResourceDictionary resources, ThemeVariant variant)
    {
        if (ApplyScopedWpfUiTheme(resources, variant))
            return;

        // At index 0 the Wpf.Ui palette has the lowest priority among merged dictionaries, so
        // FsLib keys added later override any with the same name.
        resources.MergedDictionaries.Insert(0, new ThemesDictionary
        {
            Theme = variant == ThemeVariant.Dark
                ? ApplicationTheme.Dark
                : ApplicationTheme.Light
        });
    }

    /// <summary>
    /// Searches depth-first through nested merged dictionaries and stops at the first
    /// ThemesDictionary, so any later ones keep their old theme.
    /// </summary>
    private static bool ApplyScopedWpfUiTheme(ResourceDictionary resources, ThemeVariant variant)
    {
        foreach (var dictionary in resources.MergedDictionaries)
        {
            if (dictionary is ThemesDictionary themes)
            {
                themes.Theme = variant == ThemeVariant.Dark
                    ? ApplicationTheme.Dark
                    : ApplicationTheme.Light;
                return true;
            }

            if (ApplyScopedWpfUiTheme(dictionary, variant))
                return true;
        }

        return false;
    }

    private static bool ReplaceThemeDictionary(
        ResourceDictionary resources,
        ResourceDictionary replacement)
    {
        for (var i = 0; i < resources.MergedDictionaries.Count; i++)
        {
            var dictionary = resources.MergedDictionaries[i];
            if (ThemeResources.IsThemeDictionary(dictionary))
            {
                resources.MergedDictionaries[i] = replacement;
                return true;
            }
        }

        return false;
    }
}
