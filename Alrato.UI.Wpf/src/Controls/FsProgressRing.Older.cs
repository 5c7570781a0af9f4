/*
 * Progress ring whose constructor binds Style to the type-keyed style resource of the WPF UI
 * ProgressRing.
 */
using WpfProgressRing = Wpf.Ui.Controls.ProgressRing;

namespace Alrato.UI.Wpf.Controls;

/// <summary>沿用 WPF UI 进度环默认样式的进度环。</summary>
public class FsProgressRing : WpfProgressRing
{
    public FsProgressRing()
    {
        // 静态样式查找必须保留控件类型键；引用不存在的跨程序集组件资源会阻断宿主加载。
        SetResourceReference(StyleProperty, typeof(WpfProgressRing));
    }
}
