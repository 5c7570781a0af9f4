/*
 * Resolves a requested theme mode to light or dark, applies that variant to the running
 * application through the injected theme service and by swapping the merged color dictionary, then
 * persists the mode to user settings. Callers can read the resolved result from IsDark afterwards.
 */
using System;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using Alrato.Core.FsSettings;
using SoldaTor.UI.Wpf.Theming;

namespace SoldaTor.Client.Services;

public sealed class ThemeService
{
    private const string ColorsLightUri = "/Themes/ColorsLight.xaml";
    private const string ColorsDarkUri = "/Themes/ColorsDark.xaml";

    private readonly UserSettings _userSettings;
    private readonly ILtThemeService _ltThemeService;

    public ThemeService(UserSettings userSettings, ILtThemeService ltThemeService)
    {
        _userSettings = userSettings;
        _ltThemeService = ltThemeService;
    }

    public bool IsDark { get; private set; }

    public void ApplyTheme(ThemeMode mode)
    {
        // FollowSystem consults the registry, and any mode other than Dark or FollowSystem
        // resolves to light.
        IsDark = mode == ThemeMode.Dark ||
            (mode == ThemeMode.FollowSystem && IsSystemDarkMode());

        if (Application.Current is { } app)
        {
            _ltThemeService.Apply(app, IsDark ? LtThemeVariant.Dark : LtThemeVariant.Light);
        }

        SwapColorsDictionary(IsDark);

        // Saving only on change avoids rewriting settings when the stored mode already matches.
        if (_userSettings.ThemeMode != (int)mode)
        {
            _userSettings.ThemeMode = (int)mode;
            _userSettings.Save();
        }
    }

    private static void SwapColorsDictionary(bool isDark)
    {
        if (Application.Current is not { } app) return;
        // Substring matching removes every earlier light or dark color dictionary, and the ToList
        // copy lets entries be removed while the collection is being read.
        var merged = app.Resources.MergedDictionaries;

        // Remove any existing color dictionary
        foreach (var dict in merged.Where(d =>
            d.Source != null &&
            (d.Source.OriginalString.Contains("ColorsLight") ||
             d.Source.OriginalString.Contains("ColorsDark"))).ToList())
        {
            merged.Remove(dict);
        }

        var uri = new Uri(isDark ? ColorsDarkUri : ColorsLightUri, UriKind.Relative);
        merged.Add(new ResourceDictionary { Source = uri });
    }

    private static bool IsSystemDarkMode()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // A value of 0 means dark. A missing key, a missing or non-integer value, or any
            // thrown exception all yield light.
            return key?.GetValue("AppsUseLightTheme") is int v && v == 0;
        }
        catch { return false; }
    }
}
