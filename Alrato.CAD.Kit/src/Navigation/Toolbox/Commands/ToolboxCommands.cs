/*
 * Registers the FsCadTools command that opens the toolbox palette. A failure is written to debug
 * output and, when an active document can be reached, echoed on its command line instead of being
 * thrown back to CAD.
 */
using System;
using System.Diagnostics;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Alrato.CAD.Kit.Navigation.Toolbox.Interaction;

namespace Alrato.CAD.Kit.Navigation.Toolbox.Commands
{
    public static class ToolboxCommands
    {
        [CommandMethod("FsCadKit", "FsCadTools", CommandFlags.Session)]
        public static void Show()
        {
            try { ToolboxNavigation.Show(); }
            catch (System.Exception ex)
            {
                Debug.WriteLine($"[FsCadTools] open failed: {ex}");
                Document? doc = null;
                // This lookup is guarded on its own, so a failure here cannot hide the original
                // open error.
                try { doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; }
                catch (System.Exception docEx) { Debug.WriteLine($"[FsCadTools] failure feedback unavailable: {docEx}"); }
                doc?.Editor.WriteMessage($"\n通用工具箱未打开：{ex.Message}");
            }
        }
    }
}
