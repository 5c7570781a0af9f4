using Alrato.UI.Wpf.Windows;

namespace SoldaTor.UI.Wpf.Windows;

/// <summary>請求Fs試算-客戶端使用的 LT WPF 視窗標題列。</summary>
public class LtClientTitleBar : FsTitleBar
{
    /// <summary>建立標題列實例。</summary>
    public LtClientTitleBar() { }
}
