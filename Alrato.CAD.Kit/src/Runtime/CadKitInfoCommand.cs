/*
 * Registers a modal command that writes the kit's assembly name and version, and the name of the
 * AutoCAD API assembly it runs against, to the active drawing's editor.
 */
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;

namespace Alrato.CAD.Kit.Runtime;

public static class CadKitInfoCommand {
    [CommandMethod("FsCadKit", "FsCadKitInfo", CommandFlags.Modal)]
    public static void ShowInfo() {
        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        // Without an active drawing there is no editor to write to, so the command prints nothing.
        if (document is null) return;
        var own = typeof(CadKitInfoCommand).Assembly.GetName();
        var api = typeof(Autodesk.AutoCAD.ApplicationServices.Core.Application).Assembly.GetName();
        document.Editor.WriteMessage(
            $"\n{own.Name} {own.Version} [AC_2025] | CAD API: {api.Name}\n" +
            "独立工具库已加载；输入 FsCadTools 打开工具箱。功能支持范围见各模块说明。\n");
    }
}
