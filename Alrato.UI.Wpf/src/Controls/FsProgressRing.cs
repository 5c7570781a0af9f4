/*
 * Progress ring that takes its style from the resource keyed by the WPF UI ProgressRing type.
 */
using System.Windows;
using WpfProgressRing = Wpf.Ui.Controls.ProgressRing;

namespace Alrato.UI.Wpf.Controls;

/// <summary>环形进度指示器，样式源于 WPF UI 主题库</summary>
public class FsProgressRing : WpfProgressRing
{
    public FsProgressRing()
    {
        SetResourceReference(StyleProperty, typeof(WpfProgressRing));
    }
}
