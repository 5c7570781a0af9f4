/*
 * Switches the application between light and dark by asking the injected theme service for the
 * matching variant and replacing the colour dictionary merged into the application resources.
 * ApplyTheme resolves the mode, reading the Windows registry for FollowSystem, and applies it. It
 * saves the mode to user settings only when the mode changed. If any step throws, it restores the
 * previous setting and appearance, then rethrows.
 */
using System;
using System.Linq;
using System.Windows;
using Alrato.Core.FsSettings;
using SoldaTor.UI.Wpf.Theming;
using Microsoft.Win32;

namespace SoldaTor.Client.Services;

/// <summary>
/// 通过切换 App.xaml 中的色彩资源字典实现明暗主题。
/// </summary>
public sealed class ThemeService
{
    private const string ColorsLightUri = "/SoldaTor.Client;component/Themes/ColorsLight.xaml";
    private const string ColorsDarkUri = "/SoldaTor.Client;component/Themes/ColorsDark.xaml";

    private readonly UserSettings _userSettings;
    private readonly ILtThemeService _ltThemeService;

    public ThemeService(UserSettings userSettings, ILtThemeService ltThemeService)
    {
        _userSettings = userSettings;
        _ltThemeService = ltThemeService;
    }

    /// <summary>当前主题是否为暗色。</summary>
    public bool IsDark { get; private set; }

    /// <summary>
    /// 应用指定的主题模式并保存偏好。
    /// </summary>
    public void ApplyTheme(ThemeMode mode)
    {
        // Both snapshots feed the rollback in the catch block.
        var previousMode = _userSettings.ThemeMode;
        var wasDark = IsDark;
        try
        {
            // Applied even when the stored mode is unchanged, so calling again with FollowSystem
            // picks up a changed system setting.
            ApplyAppearance(ResolveIsDark(mode));

            if (previousMode == (int)mode)
            {
                return;
            }

            _userSettings.ThemeMode = (int)mode;
            _userSettings.Save();
        }
        catch
        {
            // Restores the in-memory value whether the failure came from applying or from saving.
            _userSettings.ThemeMode = previousMode;
            ApplyAppearance(wasDark);
            throw;
        }
    }

    private void ApplyAppearance(bool isDark)
    {
        var app = Application.Current;
        if (app != null)
        {
            _ltThemeService.Apply(
                app,
                isDark ? LtThemeVariant.Dark : LtThemeVariant.Light);
        }

        SwapColorsDictionary(isDark);
        // Set last, so IsDark reflects the last appearance applied without throwing; it is still
        // updated when there is no Application.
        IsDark = isDark;
    }

    /// <summary>
    /// 根据 <see cref="ThemeMode"/> 解析为是否暗色。
    /// </summary>
    internal static bool ResolveIsDark(ThemeMode mode)
    {
        return mode == ThemeMode.Dark ||
               (mode == ThemeMode.FollowSystem && IsSystemDarkMode());
    }

    /// <summary>
    /// 替换 Application.Resources.MergedDictionaries 中的色彩字典。
    /// </summary>
    private static void SwapColorsDictionary(bool isDark)
    {
        var app = Application.Current;
        if (app is null) return;

        var merged = app.Resources.MergedDictionaries;

        // 移除旧色彩字典
        foreach (var dict in merged.Where(d =>
                     d.Source != null &&
                     (d.Source.OriginalString.Contains("ColorsLight") ||
                      d.Source.OriginalString.Contains("ColorsDark"))).ToList())
        {
            // ToList copies the matches first, so removal does not change the collection being
            // enumerated. Any dictionary whose source merely contains either name is removed.
            merged.Remove(dict);
        }

        // 加载新色彩字典
        var uri = new Uri(isDark ? ColorsDarkUri : ColorsLightUri, UriKind.Relative);
        // Appended last, so its keys take precedence over earlier merged dictionaries during
        // lookup.
        merged.Add(new ResourceDictionary { Source = uri });
    }

    /// <summary>
    /// 通过注册表检测 Windows 系统主题偏好。
    /// </summary>
    private static bool IsSystemDarkMode()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            var value = key?.GetValue("AppsUseLightTheme");
            // Only an integer 0 counts as dark. A missing key or value, another type, or a read
            // error all yield light.
            return value is int v && v == 0;
        }
        catch
        {
            return false;
        }
    }
}
