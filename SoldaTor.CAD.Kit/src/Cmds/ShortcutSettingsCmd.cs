/*
 * Opens the shortcut settings view modally, with its view model resolved from the service
 * container and the view passed through AcadSubWindowUtils.OwnByAcad before ShowDialog.
 */
using Autodesk.AutoCAD.Runtime;
using SoldaTor.CAD.Kit.Utils;
using SoldaTor.CAD.Kit.ViewModels;
using SoldaTor.CAD.Kit.Views;
using Microsoft.Extensions.DependencyInjection;

namespace SoldaTor.CAD.Kit.Cmds;

public class ShortcutSettingsCmd : FsCommand
{
    private const string CmdName = "SoldaTorKuaiJieJianSheZhi";
    public const string Name = "快捷键设置";

    public override string CommandName => CmdName;

    [CommandMethod(CmdGroupName, CmdName, CommandFlags.Session)]
    public override void Run()
    {
        try
        {
            var vm = Services.GetRequiredService<ShortcutSettingsViewModel>();
            var view = new ShortcutSettingsView(vm);
            // ShowDialog blocks until the window closes, so the command ends only after the user
            // is done with it.
            AcadSubWindowUtils.OwnByAcad(view).ShowDialog();
        }
        catch (System.Exception ex)
        {
            ProcessCommandException(ex);
        }
    }
}
