/*
 * Registers three modal commands that pass the active document to interaction code and share one
 * error boundary in Run. Create and Align both call ViewportParameterInteraction.Run, differing
 * only in the flag; Locate prompts for a Locate or Return keyword and then calls
 * ViewportNavigator. Cancellation is reported as such and other failures as a message, so no
 * exception leaves a command.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Alrato.CAD.Kit.Layouts.Viewports.Interaction;
using Alrato.CAD.Kit.Layouts.Viewports.Services;
using DatabaseServices = Autodesk.AutoCAD.DatabaseServices;
using Core = Autodesk.AutoCAD.ApplicationServices.Core;

namespace Alrato.CAD.Kit.Layouts.Viewports.Commands
{
    /// <summary>视口命令入口与异常边界。</summary>
    public static class ViewportCommands
    {
        [CommandMethod("FsCadKit", "FsCadViewportCreate", CommandFlags.Modal)] public static void Create() => Run(document => ViewportParameterInteraction.Run(document, true));
        [CommandMethod("FsCadKit", "FsCadViewportAlign", CommandFlags.Modal)] public static void Align() => Run(document => ViewportParameterInteraction.Run(document, false));
        [CommandMethod("FsCadKit", "FsCadViewportLocate", CommandFlags.Modal)] public static void Locate() => Run(document =>
        {
            // 定位或返回必须先作为确定性离散选择；用户取消不得变成默认动作。
            PromptKeywordOptions options = new("\n视口定位 [定位(Locate)/返回(Return)]：") { AllowNone = true };
            options.Keywords.Add("Locate");
            options.Keywords.Add("Return");
            // Return while in model space, Locate while in a layout.
            options.Keywords.Default = document.Database.TileMode ? "Return" : "Locate";
            PromptResult action = document.Editor.GetKeywords(options);
            // Cancel and Error become cancellation, so Run reports it and no action runs.
            if (action.Status is PromptStatus.Cancel or PromptStatus.Error) throw new OperationCanceledException();
            var navigator = new ViewportNavigator();
            // Enter without a keyword returns only in model space; in a layout it falls through to
            // Locate, as does any result other than Return.
            if (action.StringResult == "Return" || (action.Status == PromptStatus.None && document.Database.TileMode)) navigator.Return(document);
            else
            {
                // This exception reaches Run and is shown as a failure message.
                if (document.Database.TileMode) throw new System.InvalidOperationException("请从布局视口执行定位。");
                DatabaseServices.ObjectId id = ViewportParameterInteraction.PickViewport(document);
                navigator.Locate(document, new ViewportNavigationReader().Analyze(document.Database, id));
            }
            document.Editor.WriteMessage("\n视口定位/返回已完成。");
        });

        private static void Run(System.Action<Document> action)
        {
            Document? document = Core.Application.DocumentManager.MdiActiveDocument;
            // With no active document the command ends without a message.
            if (document is null) return;
            // Other exceptions go in full to debug output and to the editor as their message only.
            try { action(document); }
            catch (OperationCanceledException) { document.Editor.WriteMessage("\n视口操作已取消。"); }
            catch (System.Exception ex) { System.Diagnostics.Debug.WriteLine("[Alrato.CAD.Kit.Viewports][Command] " + ex); document.Editor.WriteMessage("\n视口操作未完成：{0}", ex.Message); }
        }
    }
}
