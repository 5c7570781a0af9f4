using System;
using System.Windows;

namespace SoldaTor.UI.Wpf.Theming;

/// <summary>LT WPF 主題切換服務實作。</summary>
public sealed class LtThemeService : ILtThemeService
{
    /// <summary>
    /// Created with the service and never replaced, so Current and events always reflect this one
    /// inner instance.
    /// </summary>
    private readonly Alrato.UI.Wpf.Theming.ThemeService _inner = new();

    /// <summary>建立主題切換服務實例。</summary>
    public LtThemeService()
    {
        // Re-raises the shared event with this wrapper as sender, so subscribers see the LT
        // service rather than the inner one.
        _inner.ThemeChanged += (_, args) =>
            ThemeChanged?.Invoke(this, new LtThemeChangedEventArgs((LtThemeVariant)args.Previous, (LtThemeVariant)args.Current));
    }

    /// <summary>目前主題。</summary>
    public LtThemeVariant Current => (LtThemeVariant)_inner.Current;

    /// <summary>主題變更事件。</summary>
    public event EventHandler<LtThemeChangedEventArgs>? ThemeChanged;

    /// <summary>套用主題到整個 WPF 應用程式。</summary>
    /// <param name="application">WPF 應用程式。</param>
    /// <param name="variant">目標主題。</param>
    public void Apply(Application application, LtThemeVariant variant)
    {
        // Both overloads delegate to the inner service, which holds the theme state; the LT
        // colour dictionary is swapped beside its theme dictionary.
        _inner.Apply(application, (Alrato.UI.Wpf.Theming.ThemeVariant)variant);
        ApplyLtTheme(application.Resources, variant);
    }

    /// <summary>套用主題到指定 UI 元素範圍。</summary>
    /// <param name="scope">套用範圍。</param>
    /// <param name="variant">目標主題。</param>
    public void Apply(FrameworkElement scope, LtThemeVariant variant)
    {
        _inner.Apply(scope, (Alrato.UI.Wpf.Theming.ThemeVariant)variant);
        ApplyLtTheme(scope.Resources, variant);
    }

    /// <summary>
    /// Replaces the first top-level LT theme dictionary (recognised by its Lt.Theme.Variant key),
    /// or adds the new one last.
    /// </summary>
    private static void ApplyLtTheme(ResourceDictionary resources, LtThemeVariant variant)
    {
        var replacement = LtThemeResources.LoadTheme(variant);
        var merged = resources.MergedDictionaries;
        for (var i = 0; i < merged.Count; i++)
        {
            if (merged[i].Contains("Lt.Theme.Variant"))
            {
                merged[i] = replacement;
                return;
            }
        }
        merged.Add(replacement);
    }
}
