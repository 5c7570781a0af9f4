using Alrato.UI.Wpf.Windows;

namespace SoldaTor.UI.Wpf.Windows;

/// <summary>請求Fs試算-客戶端使用的 LT WPF 視窗。</summary>
public class LtClientWindow : FsWindow
{
    /// <summary>建立視窗實例。</summary>
    public LtClientWindow() { }
}
