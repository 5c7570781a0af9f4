/*
 * Registers two commands. One opens the font manager window for the active document. The other
 * passes a string typed at the prompt to FontManager.ExecuteTicket.
 */
using System;
using System.Diagnostics;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Alrato.CAD.Kit.Text.Fonts.Interaction;
using Exception = System.Exception;
namespace Alrato.CAD.Kit.Text.Fonts.Commands;
public static class FontManagerCommands
{
    /// <summary>
    /// The Session flag runs this in application context. An exception from FontManager.Show is
    /// printed to the editor.
    /// </summary>
    [CommandMethod("FsCadKit", "FsCadFontManager", CommandFlags.Session)]
    public static void Run()
    {
        var document = Application.DocumentManager.MdiActiveDocument; if (document is null) return;
        try { FontManager.Show(document, null); }
        catch (Exception exception) { Debug.WriteLine(exception); document.Editor.WriteMessage("\n字体窗口未打开：" + exception.Message); }
    }
    /// <summary>
    /// NoHistory keeps this command out of the repeat-last-command history.
    /// </summary>
    [CommandMethod("FsCadKit", "FsCadFontManagerRun", CommandFlags.NoHistory)]
    public static void ExecutePending()
    {
        var document = Application.DocumentManager.MdiActiveDocument; if (document is null) return;
        // Reads one token without spaces; on cancel or any other non-OK status nothing runs.
        var result = document.Editor.GetString(new PromptStringOptions("\n"){AllowSpaces=false});
        if (result.Status==PromptStatus.OK) FontManager.ExecuteTicket(result.StringResult);
    }
}
