/*
 * Registers two AutoCAD commands in the FsCadKit group. Both are blocked in the block editor, both
 * open the resource browser for the active document, and both do nothing when no document is
 * active. Browse opens the browser without a query. Search first prompts for keywords and opens
 * the browser only when the prompt succeeds with non-blank text.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Alrato.CAD.Kit.Blocks.Library.Interaction;

namespace Alrato.CAD.Kit.Blocks.Library.Commands;

/// <summary>资源中心命令入口。</summary>
public static class BlockLibraryCommands
{
    [CommandMethod("FsCadKit", "FsCadBlockLibrary", CommandFlags.NoBlockEditor)]
    public static void Browse()
    {
        if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument is Document document)
        {
            BlockLibraryInteraction.Run(document);
        }
    }

    [CommandMethod("FsCadKit", "FsCadBlockLibrarySearch", CommandFlags.NoBlockEditor)]
    public static void Search()
    {
        if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument is not Document document)
        {
            return;
        }
        // AllowSpaces lets several keywords be typed; without it a space would end the input.
        PromptResult result = document.Editor.GetString(new PromptStringOptions("\n输入资源关键字（支持 * 和 ?）: ")
        {
            AllowSpaces = true,
        });
        // Cancelled or blank input ends the command without showing the window.
        if (result.Status == PromptStatus.OK && !string.IsNullOrWhiteSpace(result.StringResult))
        {
            BlockLibraryInteraction.Run(document, result.StringResult);
        }
    }
}
