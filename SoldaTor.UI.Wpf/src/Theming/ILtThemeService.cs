using System;
using System.Windows;

namespace SoldaTor.UI.Wpf.Theming;

/// <summary>LT WPF 主題切換服務契約。</summary>
public interface ILtThemeService
{
    /// <summary>目前主題。</summary>
    LtThemeVariant Current { get; }

    /// <summary>主題變更事件。</summary>
    event EventHandler<LtThemeChangedEventArgs>? ThemeChanged;

    /// <summary>套用主題到整個 WPF 應用程式。</summary>
    /// <param name="application">WPF 應用程式。</param>
    /// <param name="variant">目標主題。</param>
    void Apply(Application application, LtThemeVariant variant);

    /// <summary>套用主題到指定 UI 元素範圍。</summary>
    /// <param name="scope">套用範圍。</param>
    /// <param name="variant">目標主題。</param>
    void Apply(FrameworkElement scope, LtThemeVariant variant);
}
