/*
 * Shows the feedback dialog through the dialog service, resolving its view model from the service
 * container.
 */
using Autodesk.AutoCAD.Runtime;
using SoldaTor.CAD.Common.UI;
using SoldaTor.CAD.Kit.Diagnostics;
using SoldaTor.CAD.Kit.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace SoldaTor.CAD.Kit.Cmds;

public class FeedbackCmd : FsCommand
{
    private const string CmdName = "SoldaTorWenTiFanKui";
    public const string Name = "问题反馈";

    public override string CommandName => CmdName;

    /// <summary>
    /// Transparent lets this run while another command is active; no active document is needed,
    /// since nothing here reads one.
    /// </summary>
    [CommandMethod(CmdGroupName, "SoldaTorWenTiFanKui", CommandFlags.Transparent)]
    public override void Run()
    {
        try
        {
            var vm = Services.GetRequiredService<FeedbackWindowViewModel>();
            var dialogService = Services.GetRequiredService<IDialogService>();
            dialogService.ShowDialog(vm);
        }
        catch (System.Exception ex)
        {
            ProcessCommandException(ex);
        }
    }
}
