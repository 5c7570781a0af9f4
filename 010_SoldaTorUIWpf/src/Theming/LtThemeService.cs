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
            ThemeChanged?.Invoke(this, new LtThemeChangedEventArgs(args.Previous, args.Current));
    }

    /// <summary>目前主題。</summary>
    public LtThemeVariant Current => _inner.Current;

    /// <summary>主題變更事件。</summary>
    public event EventHandler<LtThemeChangedEventArgs>? ThemeChanged;

    /// <summary>套用主題到整個 WPF 應用程式。</summary>
    /// <param name="application">WPF 應用程式。</param>
    /// <param name="variant">目標主題。</param>
    public void Apply(Application application, LtThemeVariant variant)
    {
        // Both overloads delegate unchanged; theme state lives only in the inner service.
        _inner.Apply(application, variant);
    }

    /// <summary>套用主題到指定 UI 元素範圍。</summary>
    /// <param name="scope">套用範圍。</param>
    /// <param name="variant">目標主題。</param>
    public void Apply(FrameworkElement scope, LtThemeVariant variant)
    {
        _inner.Apply(scope, variant);
    }
}
