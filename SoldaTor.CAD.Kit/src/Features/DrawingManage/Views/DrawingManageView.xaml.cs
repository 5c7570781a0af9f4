/*
 * Drawing-management window that applies the theme, closes on Escape, and tries to attach itself
 * to the host process's main window as its owner. While the bound view model's prefix
 * configuration reports that it is saving, any attempt to close the window is cancelled.
 */
using SoldaTor.CAD.Kit.Features.DrawingManage.ViewModels;
using SoldaTor.CAD.Kit.Utils;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Interop;
using System.Windows.Markup;

namespace SoldaTor.CAD.Kit.Features.DrawingManage.Views;

public partial class DrawingManageView : UI.LtCadWindow, IComponentConnector
{
    public DrawingManageView()
    {
        AcadSubWindowUtils.SetTheme(this);
        InitializeComponent();

        // 添加键盘事件处理
        KeyDown += DrawingManageView_KeyDown;

        // 获取当前进程的主窗口句柄
        var acadHandle = Process.GetCurrentProcess().MainWindowHandle;

        // 如果句柄不为空，创建一个新的窗口助手并设置所有者窗口
        if (acadHandle != System.IntPtr.Zero)
        {
            // Setting Owner on the interop helper sets the owner of this WPF window. The helper
            // variable itself is not used after this.
            var owner = new WindowInteropHelper(this)
            {
                Owner = acadHandle
            };
        }
    }

    /// <summary>
    /// 键盘事件处理
    /// </summary>
    private void DrawingManageView_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Escape goes through the normal Close path, so it is also blocked by OnClosing while
        // saving.
        if (e.Key == System.Windows.Input.Key.Escape)
        {
            Close();
        }
    }

    /// <summary>
    /// 窗口关闭前阻止保存状态下的关闭
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        // 前缀保存进行中时阻止关闭
        if (DataContext is DrawingManageViewModel vm && vm.PrefixConfigVm.IsSaving)
        {
            // Setting Cancel keeps the window open. The base call still runs afterwards, so
            // Closing subscribers see the cancelled state.
            e.Cancel = true;
        }

        base.OnClosing(e);
    }
}
