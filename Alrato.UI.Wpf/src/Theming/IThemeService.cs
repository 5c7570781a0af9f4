using System;
using System.Windows;

namespace Alrato.UI.Wpf.Theming;

/// <summary>Applies and reports the current visual theme.</summary>
public interface IThemeService
{
    /// <summary>Gets the currently applied theme variant.</summary>
    ThemeVariant Current { get; }

    /// <summary>Raised when the applied theme changes.</summary>
    event EventHandler<ThemeChangedEventArgs> ThemeChanged;

    /// <summary>Applies a theme variant to the whole application.</summary>
    void Apply(Application application, ThemeVariant variant);

    /// <summary>Applies a theme variant to one element scope.</summary>
    void Apply(FrameworkElement scope, ThemeVariant variant);
}

/// <summary>Available theme variants.</summary>
public enum ThemeVariant
{
    /// <summary>
    /// Light is the first member and therefore the default value of ThemeVariant.
    /// </summary>
    Light,
    Dark,
}
