using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

using Autodesk.AutoCAD.ApplicationServices.Core;

namespace Alrato.UI.CAD.Windows;

/// <summary>
/// AutoCAD 模态工具对话框统一拥有窗口。
///
/// 契约：
/// <list type="bullet">
///   <item>使用平台宿主服务显示模态窗口，不使用 ShowDialog() 的默认 owner 行为。</item>
///   <item>以 AutoCAD 主窗口为 owner，不依赖当前 WPF Application.MainWindow。</item>
///   <item>不在这里读取 TextStyle/DimStyle/LayerTable 等业务数据。</item>
///   <item>不修改 Database，不启动命令。</item>
/// </list>
/// </summary>
public static class CadModalWindow
{
    public static bool? Show(Window window)
    {
        if (window is null) throw new ArgumentNullException(nameof(window));
        // VerifyAccess throws when called from a thread other than the window's dispatcher thread,
        // before any host call is made.
        window.Dispatcher.VerifyAccess();

        var owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
        // A zero handle means there is no host main window to own the dialog, so this fails rather
        // than showing an unowned dialog.
        if (owner == IntPtr.Zero)
        {
            throw new InvalidOperationException("未找到 CAD 主窗口，无法显示工具对话框。");
        }

        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(
            owner,
            window,
            false);

        // DialogResult is read from the window after the modal call returns. It stays null if the
        // window closed without setting it.
        return window.DialogResult;
    }
}
