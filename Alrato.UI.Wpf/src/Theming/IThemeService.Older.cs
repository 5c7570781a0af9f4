/*
 * Defines a theme contract exposing the current light or dark variant, a change event, and
 * application-wide or per-element application.
 */
using System;
using System.Windows;

namespace Alrato.UI.Wpf.Theming;

public enum ThemeVariant
{
    Light,
    Dark,
}

public interface IThemeService
{
    ThemeVariant Current { get; }

    event EventHandler<ThemeChangedEventArgs>? ThemeChanged;

    void Apply(Application application, ThemeVariant variant);

    void Apply(FrameworkElement scope, ThemeVariant variant);
}
