/*
 * Shows the viewport navigation window modelessly, reusing an already open and loaded instance
 * instead of creating a second one; a new window gets a view model bound to the active document.
 */
using Autodesk.AutoCAD.Runtime;
using SoldaTor.CAD.Kit.ViewModels;
using SoldaTor.CAD.Kit.Utils;
using SoldaTor.CAD.Kit.Views;
using Microsoft.Extensions.DependencyInjection;

namespace SoldaTor.CAD.Kit.Cmds;

public sealed class ViewportNavigationKitCmd : FsCommand
{
    private const string CmdName = "SoldaTorView";
    public const string Name = "视口导航（保存及跳转恢复）";

    public override string CommandName => CmdName;

    [CommandMethod(CmdGroupName, CmdName, CommandFlags.Session)]
    public override void Run()
    {
        try
        {
            ThrowIfNotMainThread();
            EnsureActiveDocument();

            if (AcadSubWindowUtils.IsSingletonWindowOpen<ViewportNavigationView>())
            {
                var focus = AcadSubWindowUtils.GetSingletonWindow<ViewportNavigationView>();
                // An open window that is not loaded falls through, and a new view and view model
                // are created for the current document.
                if (focus is not null && focus.IsLoaded)
                {
                    focus.Activate();
                    return;
                }
            }

            var vm = new ViewportNavigationViewModel(ActiveDoc!);
            var view = new ViewportNavigationView(vm);

            AcadSubWindowUtils.OwnByAcad(view).Show();
        }
        catch (System.Exception ex)
        {
            // 获取命令日志实例
            var logger = Services.GetRequiredService<Serilog.ILogger>();
            // A wrapped exception's inner exception is reported when present, using the logger
            // resolved from the container.
            ProcessCommandException(ex.InnerException ?? ex, logger);
        }
    }
}
