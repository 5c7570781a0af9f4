using Autodesk.AutoCAD.ApplicationServices;
using SoldaTor.OperateWizard.Abstractions;
using SoldaTor.OperateWizard.Toolsets;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace SoldaTor.CAD.Main.OperateWizard
{
    /// <summary>
    /// Runs a wizard or toolbox command in AutoCAD: the command name goes to the active drawing's command line,
    /// after two cancels that end whatever is pending there.
    /// </summary>
    public sealed class AcadCommandDispatcher : IOperateWizardCommandDispatcher, ICadToolsetsCommandDispatcher
    {
        /// <summary>A toolbox tool runs its catalog command text, an option as its next input ("ZOOM → Extents": ZOOM _Extents).</summary>
        CommandDispatchResult ICadToolsetsCommandDispatcher.Dispatch(string toolId) =>
            Dispatch(CadToolsetsCatalog.Find(toolId)?.CommandText.Replace(" → ", " _") ?? toolId);

        public CommandDispatchResult Dispatch(string commandId, bool requireIdle = false)
        {
            if (string.IsNullOrWhiteSpace(commandId))
                return CommandDispatchResult.Failure("命令为空。");
            Document document = AcApp.DocumentManager.MdiActiveDocument;
            if (document == null)
                return CommandDispatchResult.Failure("没有打开的图纸。");
            if (requireIdle && !document.Editor.IsQuiescent)
                return CommandDispatchResult.CadBusy("CAD 正在执行命令，请稍后再试。");
            document.SendStringToExecute("\u0003\u0003_" + commandId.Trim() + "\n", true, false, true);
            return CommandDispatchResult.Success();
        }
    }
}
