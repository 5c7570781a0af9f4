namespace SoldaTor.UI.Wpf.Theming;

/// <summary>LT WPF 共用 UI 主題模式。</summary>
public enum LtThemeVariant
{
    /// <summary>淺色主題。</summary>
    Light,

    /// <summary>深色主題。</summary>
    Dark
}
